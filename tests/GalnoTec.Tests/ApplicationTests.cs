using GalnoTec.Application.Inventory;
using GalnoTec.Application.Keyboard;
using GalnoTec.Application.SalesDocuments;

namespace GalnoTec.Tests;

public class ApplicationTests
{
    [Fact]
    public void Every_pos_command_has_exactly_one_definition()
    {
        foreach (var id in Enum.GetValues<PosCommandId>())
        {
            Assert.Equal(id, PosCommandRegistry.Get(id).Id);
        }

        // The remaining asserts fix the bindings that the help map shows.
        Assert.Equal("F9", PosCommandRegistry.Get(PosCommandId.Payment).Gesture);
        // The help map names what F10-F12 run.
        Assert.Equal(["Кассовые операции", "Смена", "Повтор чека"],
            new[] { PosCommandId.CashOperations, PosCommandId.ShiftActions, PosCommandId.ReprintLastReceipt }.Select(id => PosCommandRegistry.Get(id).Caption));
    }

    /// <summary>
    /// Cost 0 resolves to retail like a missing wholesale price, while cost 60 is used as given.
    /// </summary>
    [Theory]
    [InlineData("retail", 100, 80.0, 60, 100)]
    [InlineData("wholesale", 100, 80.0, 60, 80)]
    [InlineData("wholesale", 100, null, 60, 100)]
    [InlineData("cost", 100, 80.0, 0, 100)]
    [InlineData("cost", 100, 80.0, 60, 60)]
    public void Price_is_resolved_by_type_with_retail_fallback(string type, double retail, double? wholesale, double cost, double expected)
    {
        Assert.Equal((decimal)expected, SalesDocumentPriceCalculator.Resolve(type, (decimal)retail, (decimal?)wholesale, (decimal)cost));
    }

    [Fact]
    public void Price_resolution_rejects_negative_prices_and_unknown_types()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => SalesDocumentPriceCalculator.Resolve("retail", -1m, null, 0m));
        Assert.Throws<ArgumentOutOfRangeException>(() => SalesDocumentPriceCalculator.Resolve("retail", 1m, -1m, 0m));
        Assert.Throws<ArgumentOutOfRangeException>(() => SalesDocumentPriceCalculator.Resolve("vip", 1m, null, 0m));
    }

    [Fact]
    public void Fiscal_payment_methods_match_exactly()
    {
        Assert.True(SalesFiscalPaymentMethods.IsSupported("mixed"));
        // The match is case-sensitive, and an empty method is never supported.
        Assert.False(SalesFiscalPaymentMethods.IsSupported("Cash"));
        Assert.False(SalesFiscalPaymentMethods.IsSupported(""));
    }

    [Fact]
    public void Receipt_and_revision_drafts_compute_their_totals()
    {
        var lines = new[]
        {
            new ReceiptLineDraft(Guid.NewGuid(), Guid.NewGuid(), "Мука", "кг", 10m, 5m, 7m),
            new ReceiptLineDraft(Guid.NewGuid(), Guid.NewGuid(), "Соль", "кг", 2m, 25m, 30m)
        };
        var receipt = new ReceiptDraft(Guid.NewGuid(), "ПР-1", "wh", "sup", "user", lines, Discount: 20m);
        // Purchase total is 10 × 5 + 2 × 25 = 100, and 100 − 20 discount gives 80.
        Assert.Equal(100m, receipt.TotalPurchaseAmount);
        Assert.Equal(80m, receipt.FinalAmount);
        // A discount above the total floors the final amount at 0 rather than going negative.
        Assert.Equal(0m, (receipt with { Discount = 120m }).FinalAmount);

        var counted = new RevisionLineDraft(Guid.NewGuid(), Guid.NewGuid(), "Мука", "кг", 10m, 7m, UnitPrice: 2.5m);
        // Counted 7 against 10 expected gives −3, and −3 × 2.5 gives −7.5.
        Assert.Equal(-3m, counted.Difference);
        Assert.Equal(-7.5m, counted.DifferenceAmount);
        // A line not yet counted shows no difference instead of the whole expected quantity.
        Assert.Equal(0m, (counted with { CountedQuantity = null }).Difference);
    }
}
