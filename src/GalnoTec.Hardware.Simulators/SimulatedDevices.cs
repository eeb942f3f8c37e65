/*
 * Simulated scanner, scale, receipt printer, payment terminal, fiscal provider and catalog, each
 * keeping its state in memory and returning already-completed tasks. Callers steer the simulated
 * devices through public members: Emit, Kilograms, Connected and NextOutcome. The scanner hands
 * each emitted scan through a channel to whoever enumerates Scans. The classes share no state with
 * one another.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using GalnoTec.Hardware.Abstractions;

namespace GalnoTec.Hardware.Simulators;

public sealed class SimulatedBarcodeScanner : IBarcodeScanner
{
    /// <summary>
    /// Unbounded, so Emit never has to wait for space, and scans queue up until a reader takes
    /// them.
    /// </summary>
    private readonly Channel<BarcodeScan> _scans = Channel.CreateUnbounded<BarcodeScan>();

    public DeviceHealth Health => new(true, "Simulated");

    /// <summary>
    /// The timestamp is taken when Emit is called, not when the scan is read.
    /// </summary>
    public void Emit(string barcode) => _scans.Writer.TryWrite(new BarcodeScan(barcode, "sim-scanner", DateTimeOffset.UtcNow));

    /// <summary>
    /// The writer is never completed, so this enumeration ends only when the token is cancelled.
    /// </summary>
    public IAsyncEnumerable<BarcodeScan> Scans(CancellationToken cancellationToken) => _scans.Reader.ReadAllAsync(cancellationToken);
}

public sealed class SimulatedScale : IScale
{
    /// <summary>
    /// ReadStableAsync reports this value until ZeroAsync, TareAsync or a caller changes it.
    /// </summary>
    public decimal Kilograms { get; set; } = 1m;
    public bool Connected { get; set; } = true;

    public Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceHealth(Connected, Connected ? "Simulated" : "Disconnected"));

    public Task<WeightReading> ReadStableAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A disconnected scale throws, unlike the printer, which returns a failed result.
        if (!Connected) throw new IOException("Весы отключены.");
        // Every reading is marked stable and returned at once, and the timeout is not used.
        return Task.FromResult(new WeightReading(Kilograms, true, DateTimeOffset.UtcNow));
    }

    public Task ZeroAsync(CancellationToken cancellationToken) { Kilograms = 0; return Task.CompletedTask; }

    public Task TareAsync(decimal kilograms, CancellationToken cancellationToken)
    {
        // Subtracts the tare and clamps at zero. For example, 1 kg with a 1.5 kg tare gives 0
        // rather than -0.5.
        Kilograms = Math.Max(0, Kilograms - kilograms);
        return Task.CompletedTask;
    }
}

public sealed class SimulatedReceiptPrinter : IReceiptPrinter
{
    public List<PrintJob> Jobs { get; } = new();
    public bool Connected { get; set; } = true;

    public Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceHealth(Connected, Connected ? "Simulated" : "Disconnected"));

    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken)
    {
        // A disconnected printer reports a failure and records no job, so Jobs holds
        // only successful prints.
        if (!Connected) return Task.FromResult(new PrintResult(OperationOutcome.Failed, null, "Printer disconnected"));
        Jobs.Add(job);
        return Task.FromResult(new PrintResult(OperationOutcome.Succeeded, job.Id, "Simulated"));
    }

    /// <summary>
    /// Opening the drawer does nothing and always completes.
    /// </summary>
    public Task OpenDrawerAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class SimulatedPaymentTerminal : IPaymentTerminal
{
    /// <summary>
    /// The same outcome is returned by every call until it is set again. Nothing resets it.
    /// </summary>
    public OperationOutcome NextOutcome { get; set; } = OperationOutcome.Succeeded;
    public Task<PaymentAttempt> PurchaseAsync(decimal amount, string currency, string operationId, CancellationToken cancellationToken, string paymentMethod = "card") => Task.FromResult(Result(operationId));
    public Task<PaymentAttempt> RefundAsync(decimal amount, string currency, string originalExternalId, string operationId, CancellationToken cancellationToken) => Task.FromResult(Result(operationId));
    public Task<PaymentAttempt> GetStatusAsync(string operationId, CancellationToken cancellationToken) => Task.FromResult(Result(operationId));
    /// <summary>
    /// Echoes the operation id and builds a second id by prefixing it, so "42" gives "SIM-42". The
    /// last value is the outcome's name.
    /// </summary>
    private PaymentAttempt Result(string operationId) => new(NextOutcome, operationId, "SIM-" + operationId, "SIMULATOR", NextOutcome.ToString());
}

public sealed class SimulatedFiscalProvider : IFiscalProvider
{
    public OperationOutcome NextOutcome { get; set; } = OperationOutcome.Succeeded;
    public Task<FiscalDispatch> SubmitSaleAsync(string operationId, string payloadJson, CancellationToken cancellationToken) => Task.FromResult(Result(operationId));
    public Task<FiscalDispatch> SubmitReturnAsync(string operationId, string payloadJson, CancellationToken cancellationToken) => Task.FromResult(Result(operationId));
    public Task<FiscalDispatch> GetStatusAsync(string operationId, CancellationToken cancellationToken) => Task.FromResult(Result(operationId));
    /// <summary>
    /// Same pattern as the terminal, with a fixed signature value and an empty receipt URL.
    /// </summary>
    private FiscalDispatch Result(string operationId) => new(NextOutcome, operationId, "SIM-FISCAL-" + operationId, "SIM-SIGN", ReceiptUrl: string.Empty, Message: NextOutcome.ToString());
}

public sealed class SimulatedNktCatalog : INktCatalog
{
    private readonly List<NktProduct> _products =
    [
        new("KZTIN-000001", "Мука пшеничная", "Бидай ұны", MarkingRequired: false),
        new("KZTIN-000002", "Масло сливочное", "Сары май", MarkingRequired: false)
    ];

    /// <summary>
    /// Codes match ordinally and ignore case. An unknown code yields null.
    /// </summary>
    public Task<NktProduct?> FindByCodeAsync(string code, CancellationToken cancellationToken)
        => Task.FromResult(_products.FirstOrDefault(product => string.Equals(product.Code, code, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A substring match on NameRu only, ignoring case under the current culture. An empty query
    /// returns both products.
    /// </summary>
    public Task<IReadOnlyList<NktProduct>> SearchAsync(string query, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<NktProduct>>(_products.Where(product => product.NameRu.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray());
}
