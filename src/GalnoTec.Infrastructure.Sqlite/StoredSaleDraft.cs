/*
 * Immutable records holding a sale draft's id, timestamps and numbered lines, each with product,
 * quantity and discount percent.
 */
namespace GalnoTec.Infrastructure.Sqlite;

public sealed record StoredSaleDraft(
    Guid Id,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<StoredSaleDraftLine> Lines);

public sealed record StoredSaleDraftLine(
    GalnoTec.Domain.Product Product,
    decimal Quantity,
    decimal DiscountPercent,
    int LineNumber);
