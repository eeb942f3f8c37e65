/*
 * Carries the data needed to create a sales document, with its lines given as a list of
 * SalesDocumentLineDraft items.
 */
namespace GalnoTec.Application.SalesDocuments;

/// <summary>
/// Unless set, a draft is unpaid, in KZT at an exchange rate of 1, priced as retail, reserves no
/// stock and needs no fiscalization, with cash as the fiscal payment method and all three fiscal
/// amounts at zero.
/// </summary>
public sealed record CreateSalesDocumentDraft(
    Guid MutationId,
    string OrganizationId,
    string DocumentNumber,
    DateTimeOffset DocumentDate,
    string DocumentType,
    string WarehouseId,
    string CustomerId,
    string UserId,
    IReadOnlyList<SalesDocumentLineDraft> Items,
    string PaymentStatus = "unpaid",
    string Currency = "KZT",
    decimal ExchangeRate = 1m,
    string? Comment = null,
    string? Id = null,
    string? Contract = null,
    bool ReserveStock = false,
    string PriceType = "retail",
    bool IsFiscalizationRequired = false,
    string FiscalPaymentMethod = "cash",
    decimal FiscalCashAmount = 0m,
    decimal FiscalCardAmount = 0m,
    decimal FiscalMobileAmount = 0m);
