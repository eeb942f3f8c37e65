/*
 * Immutable receipt line; Quantity times PurchasePrice feeds the draft's purchase total, and
 * optional fields default to null, false or zero.
 */
namespace GalnoTec.Application.Inventory;

public sealed record ReceiptLineDraft(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string Unit,
    decimal Quantity,
    decimal PurchasePrice,
    decimal RetailPrice,
    string? Sku = null,
    string? Barcode = null,
    decimal? WholesalePrice = null,
    bool HasVat = false,
    string? Batch = null,
    DateTimeOffset? ExpiryDate = null,
    decimal TaxRate = 0m);
