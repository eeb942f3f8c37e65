/*
 * Checks the sale cart and money rules in memory: merging lines, stock and range checks, mixing
 * currencies, and finding marking categories by numeric id.
 */
using GalnoTec.Domain;

namespace GalnoTec.Tests;

public class DomainTests
{
    /// <summary>
    /// Every product is priced in KZT and gets a fresh id, so two calls never make the same
    /// product.
    /// </summary>
    private static Product Product(decimal price, decimal stock) =>
        new(Guid.NewGuid(), "A-1", "Мука", "4600000000001", "шт", new Money(price, "KZT"), stock, false, null);

    [Fact]
    public void Cart_merges_lines_of_one_product_and_totals_discounts()
    {
        var cart = new SaleDraft();
        var flour = Product(1000m, 10m);
        var salt = Product(150m, 5m);

        cart.Add(flour, 2);
        // Add without a quantity adds one, so flour merges to 3 × 1000 = 3000 less 10 % = 2700,
        // and salt adds 2 × 150 = 300, for 3000 over two positions and five items.
        cart.Add(flour).SetDiscount(10);
        cart.Add(salt, 2);

        Assert.Equal(2, cart.PositionCount);
        Assert.Equal(5m, cart.ItemCount);
        Assert.Equal(new Money(3000m, "KZT"), cart.Total);

        cart.Remove(salt.Id);
        Assert.Equal(new Money(2700m, "KZT"), cart.Total);
        cart.Clear();
        Assert.Equal(Money.Zero("KZT"), cart.Total);
    }

    [Fact]
    public void Cart_rejects_over_stock_and_invalid_values_keeping_the_old_quantity()
    {
        var cart = new SaleDraft();
        var flour = Product(1000m, 3m);
        var line = cart.Add(flour, 2);

        // Stock is 3 and the line already holds 2, so adding 2 more would make 4; the add throws
        // and the line keeps 2.
        Assert.Throws<InvalidOperationException>(() => cart.Add(flour, 2));
        Assert.Equal(2m, line.Quantity);
        Assert.Throws<ArgumentOutOfRangeException>(() => cart.Add(Product(1m, 1m), 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => line.SetDiscount(101));
        Assert.Single(cart.Lines);
    }

    [Fact]
    public void Money_of_different_currencies_cannot_be_added()
    {
        Assert.Throws<InvalidOperationException>(() => new Money(1m, "KZT") + new Money(1m, "USD"));
    }

    [Fact]
    public void Marking_categories_are_found_by_id_only()
    {
        Assert.Equal("beer", KazakhstanMarkingCategories.Find(5)?.Code);
        Assert.Null(KazakhstanMarkingCategories.Find(null));
        Assert.Null(KazakhstanMarkingCategories.Find(11));
    }
}
