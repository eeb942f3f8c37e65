using GalnoTec.Desktop;

namespace GalnoTec.Tests;

public class DesktopSettingsTests
{
    [Fact]
    public void Effective_printers_fall_back_to_the_general_printer_then_to_disabled()
    {
        var none = new DeviceHostSettings("pipe", true);
        // With no printer configured, the receipt printer falls back to disabled at 58 mm.
        Assert.Equal(new ReceiptPrinterConnectionSettings("disabled", null, 58), none.EffectiveReceiptPrinter);
        Assert.Equal("disabled", none.EffectiveLabelPrinter.Driver);

        var general = new PrinterConnectionSettings("windows", "XP-80", WidthMm: 72);
        var shared = none with { Printer = general };
        // The general printer's 72 mm shows up as 80 on the derived receipt printer.
        Assert.Equal(new ReceiptPrinterConnectionSettings("windows", "XP-80", 80), shared.EffectiveReceiptPrinter);
        // The label printer reuses the general printer instance itself, not a copy.
        Assert.Same(general, shared.EffectiveLabelPrinter);

        var receipt = new ReceiptPrinterConnectionSettings("simulator", null);
        var label = new PrinterConnectionSettings("tspl", "Label");
        var own = shared with { ReceiptPrinter = receipt, LabelPrinter = label };
        Assert.Same(receipt, own.EffectiveReceiptPrinter);
        Assert.Same(label, own.EffectiveLabelPrinter);
    }
}
