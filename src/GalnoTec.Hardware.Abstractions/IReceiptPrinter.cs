/*
 * Declares a printer contract for printing jobs, opening the cash drawer and querying device
 * health, each call optionally cancellable.
 */
namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Thermal receipt/kitchen printer.
/// </summary>
public interface IReceiptPrinter
{
    Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default);

    Task OpenDrawerAsync(CancellationToken cancellationToken = default);

    Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken = default);
}
