/*
 * Devices that cannot be used, each built around one reason text. Health checks report not
 * healthy, with status "Unavailable" and that reason. Scale operations and the printer's drawer
 * fail with an InvalidOperationException carrying the reason. Printing and every payment call
 * instead complete normally with an Unknown outcome, so their callers must inspect the result
 * rather than catch.
 */
using GalnoTec.Hardware.Abstractions;

namespace GalnoTec.Hardware.Host.Unavailable;

internal sealed class UnavailableScale(string reason) : IScale
{
    public Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceHealth(false, "Unavailable", reason));

    /// <summary>
    /// The exception is stored in the returned task, so it surfaces when the task is awaited, not
    /// at the call itself.
    /// </summary>
    public Task<WeightReading> ReadStableAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Task.FromException<WeightReading>(new InvalidOperationException(reason));

    public Task ZeroAsync(CancellationToken cancellationToken)
        => Task.FromException(new InvalidOperationException(reason));

    public Task TareAsync(decimal kilograms, CancellationToken cancellationToken)
        => Task.FromException(new InvalidOperationException(reason));
}

internal sealed class UnavailablePrinter(string reason) : IReceiptPrinter
{
    public Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceHealth(false, "Unavailable", reason));

    /// <summary>
    /// Unlike the drawer, printing reports failure through an Unknown result rather than a fault.
    /// </summary>
    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken)
        => Task.FromResult(new PrintResult(OperationOutcome.Unknown, null, reason));

    public Task OpenDrawerAsync(CancellationToken cancellationToken)
        => Task.FromException(new InvalidOperationException(reason));
}

internal sealed class UnavailableTerminal : IPaymentTerminal
{
    private readonly string reason;

    public UnavailableTerminal(string reason)
    {
        this.reason = reason;
        // Health is built once here, so every read returns the same instance.
        Health = new DeviceHealth(false, "Unavailable", reason);
    }

    public DeviceHealth Health { get; }

    /// <summary>
    /// The caller's operationId is echoed back, the reason fills both trailing text fields, and
    /// paymentMethod is ignored.
    /// </summary>
    public Task<PaymentAttempt> PurchaseAsync(decimal amount, string currency, string operationId, CancellationToken cancellationToken, string paymentMethod = "card")
        => Task.FromResult(new PaymentAttempt(OperationOutcome.Unknown, operationId, null, reason, reason));

    public Task<PaymentAttempt> RefundAsync(decimal amount, string currency, string originalExternalId, string operationId, CancellationToken cancellationToken)
        => Task.FromResult(new PaymentAttempt(OperationOutcome.Unknown, operationId, null, reason, reason));

    public Task<PaymentAttempt> GetStatusAsync(string operationId, CancellationToken cancellationToken)
        => Task.FromResult(new PaymentAttempt(OperationOutcome.Unknown, operationId, null, reason, reason));
}
