namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// A transfer of goods between two warehouses; Lines is empty when only the header was read.
/// </summary>
public sealed record InventoryTransferDocument(
    string Id,
    string Number,
    string SourceWarehouseId,
    string TargetWarehouseId,
    string? Reason,
    string Status,
    string IdempotencyKey,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? PostedAt,
    IReadOnlyList<InventoryTransferLine> Lines);

public sealed record InventoryTransferLine(
    string Id,
    string ProductId,
    string ProductName,
    string Article,
    string Unit,
    decimal Quantity,
    int LineNumber);
