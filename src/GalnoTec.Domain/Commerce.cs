/*
 * Defines a fixed list of product categories that need marking, which can be looked up by id, and
 * a sale cart made of lines. SaleDraft keeps at most one CartLine per product Id, so adding the
 * same product again increases that line's quantity. Each line checks its quantity against the
 * product's available stock and its discount against the range 0 to 100. Cart totals are built
 * from the line totals, starting from zero KZT.
 */
namespace GalnoTec.Domain;

public static class KazakhstanMarkingCategories
{
    public const string LegalSourceTitle =
        "Приказ Министра торговли и интеграции РК от 26 мая 2026 года № 199-НҚ";
    public const string LegalSourceUrl = "https://adilet.zan.kz/rus/docs/G26TI000199";
    public const string LegalSourceRevision =
        "редакция приказа от 30 июня 2026 года № 215-НҚ";

    /// <summary>
    /// Entries are ordered by id from 1 to 10 and each id is unique. Some entries pass a fifth text
    /// argument with extra conditions.
    /// </summary>
    public static IReadOnlyList<KazakhstanMarkingCategory> All { get; } =
    [
        new(1, "tobacco", "Табачные изделия", new DateOnly(2020, 10, 1),
            "поэтапно с 01.10.2020"),
        new(2, "footwear", "Обувные товары", new DateOnly(2021, 11, 1),
            "с 01.11.2021"),
        new(3, "medicines", "Лекарственные средства", new DateOnly(2024, 7, 1),
            "с 01.07.2024"),
        new(4, "saiga_derivatives", "Дериваты сайгака (рога)",
            new DateOnly(2025, 12, 1), "с 01.12.2025"),
        new(5, "beer", "Пиво и пивные напитки", new DateOnly(2026, 2, 1),
            "поэтапно с 01.02.2026",
            "Дата зависит от вида упаковки и позиции ТН ВЭД ЕАЭС."),
        new(6, "motor_oils", "Моторные масла", new DateOnly(2026, 2, 1),
            "с 01.02.2026"),
        new(7, "lubricants_auto_fluids",
            "Смазочные масла, материалы и специальные автомобильные жидкости",
            new DateOnly(2026, 9, 1), "с 01.09.2026"),
        new(8, "dietary_supplements",
            "Биологически активные добавки к пище (БАД)",
            new DateOnly(2026, 9, 1), "с 01.09.2026",
            "Для товаров с действующим свидетельством о государственной регистрации."),
        new(9, "light_industry", "Товары лёгкой промышленности",
            new DateOnly(2026, 12, 1), "поэтапно с 01.12.2026"),
        new(10, "jewelry",
            "Ювелирные и другие изделия из драгоценных металлов и драгоценных камней",
            new DateOnly(2026, 12, 1), "с 01.12.2026")
    ];

    /// <summary>
    /// Returns null both for a null id and for an id with no matching entry, after a linear scan of
    /// the list.
    /// </summary>
    public static KazakhstanMarkingCategory? Find(int? id) =>
        id is null ? null : All.FirstOrDefault(category => category.Id == id);
}

public sealed class CartLine
{
    public CartLine(Product product, decimal quantity)
    {
        Product = product;
        SetQuantity(quantity);
    }

    public Product Product { get; }
    public decimal Quantity { get; private set; }
    public decimal DiscountPercent { get; private set; }

    /// <summary>
    /// Example: price 1000, quantity 3 and discount 10 give 1000 * 3 * 0.9 = 2700.
    /// </summary>
    public Money LineTotal =>
        Product.Price * Quantity * (1 - DiscountPercent / 100);

    /// <summary>
    /// Stock is checked only when this is called, and Quantity stays unchanged if either check
    /// throws.
    /// </summary>
    public void SetQuantity(decimal quantity)
    {
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        if (quantity > Product.AvailableQuantity)
            throw new InvalidOperationException("Количество превышает доступный остаток.");
        Quantity = quantity;
    }

    public void SetDiscount(decimal percent)
    {
        // Both bounds are allowed, and a discount of 100 makes the line total zero.
        if (percent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(percent));
        DiscountPercent = percent;
    }
}

public sealed class SaleDraft
{
    private readonly List<CartLine> _lines = [];

    public Guid Id { get; } = Guid.NewGuid();
    public IReadOnlyList<CartLine> Lines => _lines;
    public int PositionCount => _lines.Count;
    /// <summary>
    /// Adds up the quantities, which may be fractional, while PositionCount counts lines.
    /// </summary>
    public decimal ItemCount => _lines.Sum(line => line.Quantity);
    /// <summary>
    /// An empty cart gives zero in KZT.
    /// </summary>
    public Money Total => _lines.Aggregate(Money.Zero("KZT"), (total, line) => total + line.LineTotal);

    public CartLine Add(Product product, decimal quantity = 1)
    {
        // Adding 2 to a line of 3 calls SetQuantity(5), so the stock check applies to the combined
        // amount. If that check fails, the line keeps 3.
        var existing = _lines.FirstOrDefault(line => line.Product.Id == product.Id);
        if (existing is not null)
        {
            existing.SetQuantity(existing.Quantity + quantity);
            return existing;
        }

        var line = new CartLine(product, quantity);
        _lines.Add(line);
        return line;
    }

    /// <summary>
    /// Removes every line with that product id and does nothing if none match.
    /// </summary>
    public void Remove(Guid productId) => _lines.RemoveAll(line => line.Product.Id == productId);
    public void Clear() => _lines.Clear();
}
