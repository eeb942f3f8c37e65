namespace GalnoTec.Hardware.Abstractions;

public interface IScale
{
    /// <summary>
    /// Waits up to the timeout for a stable reading.
    /// </summary>
    Task<WeightReading> ReadStableAsync(TimeSpan timeout, CancellationToken cancellationToken);

    Task ZeroAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The tare weight is given in kilograms.
    /// </summary>
    Task TareAsync(decimal kilograms, CancellationToken cancellationToken);

    Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken);
}
