/*
 * Defines one immutable record that carries the fields of a single sales document line.
 */
namespace GalnoTec.Application.SalesDocuments;

/// <summary>
/// Equality compares all fields by value, and callers may omit DiscountPercent and TaxRate, which
/// then default to zero.
/// </summary>
public sealed record SalesDocumentLineView(
    string Id,
    int LineNumber,
    string ItemType,
    string? ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal LineAmount,
    string? WarehouseId,
    decimal BaseQuantity,
    bool WarehouseImpactRequired,
    decimal DiscountPercent = 0m,
    decimal TaxRate = 0m);
