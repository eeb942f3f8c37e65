/*
 * Immutable records hold a stocktaking revision and its lines, and each line works out its
 * quantity and value variance from the system and counted quantities.
 */
namespace GalnoTec.Application.Inventory;

public sealed record RevisionLineDraft(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string Unit,
    decimal SystemQuantity,
    decimal? CountedQuantity = null,
    DateTimeOffset? CountedAt = null,
    string? CountedBy = null,
    decimal UnitPrice = 0,
    string? Comment = null,
    bool IsChecked = false)
{
    /// <summary>
    /// An uncounted line (null CountedQuantity) gives zero; system 10, counted 7 gives -3.
    /// </summary>
    public decimal Difference => (CountedQuantity ?? SystemQuantity) - SystemQuantity;
    /// <summary>
    /// With unit price 2.5 that -3 becomes -7.5; the default price 0 makes every amount zero.
    /// </summary>
    public decimal DifferenceAmount => Difference * UnitPrice;
}

public sealed record RevisionDraft(
    Guid Id,
    string RevisionNumber,
    string WarehouseId,
    string CreatedBy,
    IReadOnlyList<RevisionLineDraft> Lines,
    string? Notes = null,
    int Version = 0,
    LocalDocumentStatus Status = LocalDocumentStatus.Draft,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? ClosedAt = null);
