/*
 * Declares a scale contract: read a stable weight within a timeout, zero the scale or tare it in
 * kilograms, and query device health.
 */
namespace GalnoTec.Hardware.Abstractions;

public interface IScale
{
    Task<WeightReading> ReadStableAsync(TimeSpan timeout, CancellationToken cancellationToken = default);

    Task ZeroAsync(CancellationToken cancellationToken = default);

    Task TareAsync(decimal kilograms, CancellationToken cancellationToken = default);

    Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken = default);
}
