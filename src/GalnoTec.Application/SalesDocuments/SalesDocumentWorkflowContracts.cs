/*
 * Defines immutable positional records that carry sales document data; they hold no logic and
 * compare by value.
 */
namespace GalnoTec.Application.SalesDocuments;

public sealed record SalesFiscalContext(
    string DeviceId,
    string LocationId,
    string ShiftId,
    int CashboxId);

/// <summary>
/// Omitted trailing arguments default to no warehouse or base quantity, required warehouse impact,
/// and zero discount and tax rate.
/// </summary>
public sealed record SalesDocumentLineDraft(
    string Id,
    int LineNumber,
    string ItemType,
    string ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    string? WarehouseId = null,
    decimal? BaseQuantity = null,
    bool WarehouseImpactRequired = true,
    decimal DiscountPercent = 0m,
    decimal TaxRate = 0m);
