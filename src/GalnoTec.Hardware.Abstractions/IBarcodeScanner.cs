namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Handheld barcode scanner.
/// </summary>
public interface IBarcodeScanner
{
    /// <summary>Continuous stream; caller stops by disposing enumeration / canceling the token.</summary>
    IAsyncEnumerable<BarcodeScan> Scans(CancellationToken cancellationToken);

    /// <summary>
    /// Read synchronously, unlike the async health checks on other devices.
    /// </summary>
    DeviceHealth Health { get; }
}
