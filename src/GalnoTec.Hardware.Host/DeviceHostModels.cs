/*
 * Immutable records for the device host: commands pair an operation name with an optional raw JSON
 * payload, responses carry a success flag, status text and any result object. The settings root
 * wraps one DeviceHostSettings, which groups the pipe name, scale, printer and terminal options.
 */
using System.Text.Json;

internal sealed record DeviceHostCommand(string Operation, JsonElement? Payload);

internal sealed record DeviceHostResponse(bool Success, string Status, object? Data);

internal sealed record DeviceHostSettingsRoot(DeviceHostSettings DeviceHost);

internal sealed record DeviceHostSettings(
    string PipeName,
    bool StartAutomatically,
    bool AllowSimulators,
    ScaleSettings Scale,
    PrinterSettings Printer,
    TerminalSettings? Terminal = null,
    PrinterSettings? ReceiptPrinter = null,
    PrinterSettings? LabelPrinter = null)
{
    /// <summary>
    /// Scale, printer and terminal all use the "disabled" driver, simulators are off and no
    /// separate receipt or label printer is set.
    /// </summary>
    public static DeviceHostSettings SafeDefaults { get; } = new(
        PipeName: "GalnoTec.DeviceHost.v1",
        StartAutomatically: true,
        AllowSimulators: false,
        Scale: new ScaleSettings("disabled", null, 0),
        Printer: new PrinterSettings("disabled", null),
        Terminal: new TerminalSettings("disabled", null, null),
        ReceiptPrinter: null,
        LabelPrinter: null);

    /// <summary>
    /// Falls back in order: ReceiptPrinter, then Printer, then LabelPrinter, then a disabled
    /// printer. For example, with ReceiptPrinter null and Printer set, Printer is returned.
    /// </summary>
    public PrinterSettings EffectiveReceiptPrinter =>
        ReceiptPrinter ?? Printer ?? LabelPrinter ?? new PrinterSettings("disabled", null);
}

internal sealed record ScaleSettings(string Driver, string? Host, int Port);

/// <summary>
/// When not given, Language is "tspl" and the size is 58 by 40 mm.
/// </summary>
internal sealed record PrinterSettings(
    string Driver,
    string? Name,
    string Language = "tspl",
    int WidthMm = 58,
    int HeightMm = 40);

/// <summary>
/// TimeoutSeconds is 90 unless set.
/// </summary>
internal sealed record TerminalSettings(
    string Driver,
    string? BaseUrl,
    string? ApiToken,
    int TimeoutSeconds = 90);

internal sealed record TareRequest(decimal Kilograms);

/// <summary>
/// A blank Id gets a new one, no printer name means the configured printer, and the content type
/// defaults to ESC/POS.
/// </summary>
internal sealed record PrintRequest(string PayloadBase64, string? Id = null, string? PrinterName = null, string? ContentType = null);

/// <summary>
/// A blank currency means KZT.
/// </summary>
internal sealed record TerminalPurchaseRequest(decimal Amount, string OperationId, string? Currency = null, string PaymentMethod = "card");

internal sealed record TerminalStatusRequest(string OperationId);

/// <summary>
/// OriginalExternalId and Currency may be omitted.
/// </summary>
internal sealed record TerminalRefundRequest(decimal Amount, string OperationId, string? OriginalExternalId = null, string? Currency = null);
