/*
 * Immutable read model of one sales document, carrying header fields, payment and fiscal settings,
 * and its line items.
 */
namespace GalnoTec.Application.SalesDocuments;

/// <summary>
/// Callers that omit the trailing parameters get no contract, no stock reservation, "retail"
/// pricing, no fiscalization, the "cash" payment method with all three fiscal amounts at zero, and
/// no source sale. Record equality compares Items by list reference, not element by element.
/// </summary>
public sealed record SalesDocumentView(
    string Id,
    string OrganizationId,
    string DocumentNumber,
    DateTimeOffset DocumentDate,
    string DocumentType,
    string Status,
    string PaymentStatus,
    string WarehouseId,
    string? CustomerId,
    decimal TotalAmount,
    string Currency,
    decimal ExchangeRate,
    string Comment,
    string? PostedBy,
    DateTimeOffset? PostedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<SalesDocumentLineView> Items,
    string? Contract = null,
    bool ReserveStock = false,
    string PriceType = "retail",
    bool IsFiscalizationRequired = false,
    string FiscalPaymentMethod = "cash",
    decimal FiscalCashAmount = 0m,
    decimal FiscalCardAmount = 0m,
    decimal FiscalMobileAmount = 0m,
    string? SourceSaleId = null);
