namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Reason stays null for a device that is ready.
/// </summary>
public sealed record DeviceHealth(bool IsReady, string Status, string? Reason = null);

public sealed record BarcodeScan(string Barcode, string DeviceId, DateTimeOffset ScannedAt);

public sealed record WeightReading(decimal Kilograms, bool IsStable, DateTimeOffset ReadAt);

/// <summary>
/// Payload holds the raw bytes sent to the printer, for example ESC/POS commands.
/// </summary>
public sealed record PrintJob(string Id, string PrinterName, byte[] Payload, string ContentType);

public sealed record PrintResult(OperationOutcome Outcome, string? JobId, string Message);

/// <summary>
/// OperationId is kept on every outcome, so an Unknown attempt can be settled later by status.
/// </summary>
public sealed record PaymentAttempt(
    OperationOutcome Outcome,
    string OperationId,
    string? ExternalId,
    string? VendorCode,
    string? Message);

/// <summary>
/// One part of a fiscal posting; receipt lines refer to it by PartId.
/// </summary>
public sealed record FiscalPostingPart(int PartId, decimal Amount);
