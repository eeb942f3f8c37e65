namespace GalnoTec.Domain;

/// <summary>
/// Immutable: every property is get-only and set once by the constructor, so a changed product
/// means building a new instance.
/// </summary>
public sealed class Product
{
    /// <summary>
    /// Stores every argument as given, with no checks. Prices, quantities and rates may be zero or
    /// negative, and strings are neither trimmed nor tested for null.
    /// </summary>
    public Product(
        Guid id,
        string article,
        string name,
        string barcode,
        string unit,
        Money price,
        decimal availableQuantity,
        bool isWeighted,
        string? nktCode,
        bool markingRequired = false,
        decimal costPrice = 0m,
        decimal minimumStock = 0m,
        string? categoryId = null,
        string? categoryName = null,
        decimal taxRate = 0m,
        string? defaultSupplierId = null,
        string? defaultSupplierName = null,
        bool isActive = true,
        int? markingCategoryId = null,
        string? markingCategoryName = null)
    {
        Id = id;
        Article = article;
        Name = name;
        Barcode = barcode;
        Unit = unit;
        Price = price;
        AvailableQuantity = availableQuantity;
        IsWeighted = isWeighted;
        NktCode = nktCode;
        MarkingRequired = markingRequired;
        CostPrice = costPrice;
        MinimumStock = minimumStock;
        CategoryId = categoryId;
        CategoryName = categoryName;
        TaxRate = taxRate;
        DefaultSupplierId = defaultSupplierId;
        DefaultSupplierName = defaultSupplierName;
        IsActive = isActive;
        MarkingCategoryId = markingCategoryId;
        MarkingCategoryName = markingCategoryName;
    }

    public Guid Id { get; }
    public string Article { get; }
    public string Name { get; }
    public string Barcode { get; }
    public string Unit { get; }
    public Money Price { get; }
    public decimal AvailableQuantity { get; }
    public bool IsWeighted { get; }
    public string? NktCode { get; }
    public bool MarkingRequired { get; }
    public decimal CostPrice { get; }
    public decimal MinimumStock { get; }
    public string? CategoryId { get; }
    public string? CategoryName { get; }
    public decimal TaxRate { get; }
    public string? DefaultSupplierId { get; }
    public string? DefaultSupplierName { get; }
    public bool IsActive { get; }
    public int? MarkingCategoryId { get; }
    public string? MarkingCategoryName { get; }
}
