namespace GalnoTec.Infrastructure.Sqlite;

public sealed record ExpenseInvoiceZ2Party(string Name, string TaxId, string? Address = null);

// One Z-2 release line. AmountWithoutVat (net) is derived as AmountWithVat - VatAmount.
public sealed record ExpenseInvoiceZ2Line(
    int Number,
    string ItemNumber,
    string Name,
    string Unit,
    decimal OrderedQuantity,
    decimal ReleasedQuantity,
    decimal UnitPrice,
    decimal AmountWithVat,
    decimal VatRate,
    decimal VatAmount)
{
    /// <summary>
    /// Recomputed on every read with exact decimal math, no rounding: 121.00 - 21.00 gives 100.00.
    /// </summary>
    public decimal AmountWithoutVat => AmountWithVat - VatAmount;
}
