/*
 * Immutable receipt document holding its lines, discount and payment; totals are recomputed from
 * the lines on every read rather than stored.
 */
namespace GalnoTec.Application.Inventory;

public sealed record ReceiptDraft(
    Guid Id,
    string DocumentNumber,
    string WarehouseId,
    string SupplierId,
    string UserId,
    IReadOnlyList<ReceiptLineDraft> Lines,
    decimal Discount = 0m,
    decimal PaidAmount = 0m,
    string? Comment = null,
    int Version = 0,
    LocalDocumentStatus Status = LocalDocumentStatus.Draft,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? PostedAt = null,
    string? PostedBy = null,
    DateTimeOffset? DocumentDate = null,
    string? Basis = null)
{
    public decimal TotalPurchaseAmount => Lines.Sum(line => line.Quantity * line.PurchasePrice);

    /// <summary>
    /// Clamped at zero: a 100 total with a 150 discount yields 0, not -50.
    /// </summary>
    public decimal FinalAmount => Math.Max(0m, TotalPurchaseAmount - Discount);
}
