namespace GalnoTec.Hardware.Abstractions;

/// <summary>Operation outcomes at the adapter boundary.</summary>
public enum OperationOutcome
{
    Succeeded,

    Declined,

    Failed,

    /// <summary>
    /// Covers cases where the result could not be determined, as distinct from Failed.
    /// </summary>
    Unknown
}
