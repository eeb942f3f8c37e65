/*
 * Immutable records describe how the desktop host reaches its devices: a pipe name, a start flag,
 * a simulator flag and optional settings for each device. Two computed properties fill gaps when a
 * receipt or label printer is not configured, deriving one from the general printer or from
 * disabled defaults.
 */
namespace GalnoTec.Desktop;

public sealed record DeviceHostSettings(
    string PipeName,
    bool StartAutomatically,
    bool AllowSimulators = false,
    ScaleConnectionSettings? Scale = null,
    PrinterConnectionSettings? Printer = null,
    TerminalConnectionSettings? Terminal = null,
    ReceiptPrinterConnectionSettings? ReceiptPrinter = null,
    PrinterConnectionSettings? LabelPrinter = null,
    ScannerConnectionSettings? Scanner = null,
    CashDrawerConnectionSettings? CashDrawer = null)
{
    /// <summary>
    /// Width snaps to 80 when the general printer is 70 mm or wider, else 58; with no printer the
    /// lifted comparison on null is false, so 58, not the record's default 80.
    /// </summary>
    public ReceiptPrinterConnectionSettings EffectiveReceiptPrinter =>
        ReceiptPrinter ?? new ReceiptPrinterConnectionSettings(
            Driver: Printer?.Driver ?? "disabled",
            Name: Printer?.Name,
            WidthMm: Printer?.WidthMm >= 70 ? 80 : 58,
            AutoPrint: true,
            Copies: 1,
            AutoCut: true,
            OpenDrawer: false);

    /// <summary>
    /// Prefers the dedicated label printer, then the general printer, then a disabled TSPL default.
    /// </summary>
    public PrinterConnectionSettings EffectiveLabelPrinter =>
        LabelPrinter ?? Printer ?? new PrinterConnectionSettings(
            Driver: "disabled",
            Name: null,
            Language: "tspl",
            WidthMm: 58,
            HeightMm: 40);
}

public sealed record ScaleConnectionSettings(
    string Driver,
    string? Host,
    int Port);

public sealed record PrinterConnectionSettings(
    string Driver,
    string? Name,
    string Language = "tspl",
    int WidthMm = 58,
    int HeightMm = 40);

public sealed record ReceiptPrinterConnectionSettings(
    string Driver,
    string? Name,
    int WidthMm = 80,
    bool AutoPrint = true,
    int Copies = 1,
    bool AutoCut = true,
    bool OpenDrawer = false);

/// <summary>
/// TimeoutSeconds defaults to 90 when omitted.
/// </summary>
public sealed record TerminalConnectionSettings(
    string Driver,
    string? BaseUrl,
    string? ApiToken,
    int TimeoutSeconds = 90);

public sealed record ScannerConnectionSettings(string Driver);

public sealed record CashDrawerConnectionSettings(string Driver);
