/*
 * Declares purchase, refund and status calls on a payment terminal, each identified by an
 * operation id that the caller supplies.
 */
namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Payment terminal integration.
/// </summary>
public interface IPaymentTerminal
{
    Task<PaymentAttempt> PurchaseAsync(decimal amount, string currency, string operationId, CancellationToken cancellationToken = default,
        string paymentMethod = "card");

    /// <summary>
    /// The original external id may be null, so a refund can be requested without a reference to an
    /// earlier transaction.
    /// </summary>
    Task<PaymentAttempt> RefundAsync(decimal amount, string currency, string? originalExternalId, string operationId,
        CancellationToken cancellationToken = default);

    Task<PaymentAttempt> GetStatusAsync(string operationId, CancellationToken cancellationToken = default);
}
