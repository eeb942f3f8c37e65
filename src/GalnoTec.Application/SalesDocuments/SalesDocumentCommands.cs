/*
 * Immutable command records carry the data for three sales-document operations: rewriting a draft,
 * posting it, and cancelling it. Each record pairs a Guid MutationId with the document and user
 * identifiers.
 */
namespace GalnoTec.Application.SalesDocuments;

/// <summary>
/// Every parameter from PaymentStatus onward is optional, so callers may pass only the first eight
/// values and the rest take the defaults shown.
/// </summary>
public sealed record UpdateSalesDocumentDraft(
    Guid MutationId,
    string DocumentId,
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
    string? Contract = null,
    bool ReserveStock = false,
    string PriceType = "retail",
    bool IsFiscalizationRequired = false,
    string FiscalPaymentMethod = "cash",
    decimal FiscalCashAmount = 0m,
    decimal FiscalCardAmount = 0m,
    decimal FiscalMobileAmount = 0m);

/// <summary>
/// PostedAt is null whenever the caller omits it.
/// </summary>
public sealed record PostSalesDocument(
    Guid MutationId,
    string DocumentId,
    string UserId,
    DateTimeOffset? PostedAt = null);

/// <summary>
/// Reason has no default, so every cancellation must supply one.
/// </summary>
public sealed record CancelSalesDocument(
    Guid MutationId,
    string DocumentId,
    string UserId,
    string Reason);
