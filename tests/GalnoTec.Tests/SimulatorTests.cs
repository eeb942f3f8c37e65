/*
 * Drives each in-memory device simulator through its normal path and one failure path, with no
 * hardware involved. The scale, printer and terminal tests flip a public property (Connected or
 * NextOutcome) between calls and check that the next answer changes. The catalog and scanner tests
 * check lookups and buffered scan delivery.
 */
using GalnoTec.Hardware.Abstractions;
using GalnoTec.Hardware.Simulators;

namespace GalnoTec.Tests;

public class SimulatorTests
{
    [Fact]
    public async Task Scale_reads_tares_with_a_floor_at_zero_and_fails_when_disconnected()
    {
        // The reading comes straight from the Kilograms property, so the test controls the weight
        // directly.
        var scale = new SimulatedScale { Kilograms = 1.0m };
        Assert.Equal(new DeviceHealth(true, "Simulated"), await scale.GetHealthAsync(CancellationToken.None));
        // A tare of 0.25 against 1.0 kg leaves a stable reading of 0.75.
        await scale.TareAsync(0.25m, CancellationToken.None);
        Assert.Equal(0.75m, (await scale.ReadStableAsync(TimeSpan.FromSeconds(1), CancellationToken.None)).Kilograms);
        // A tare of 1.5 would take the reading below zero, so the reading is held at 0 rather than
        // going negative.
        await scale.TareAsync(1.5m, CancellationToken.None);
        Assert.Equal(0m, (await scale.ReadStableAsync(TimeSpan.FromSeconds(1), CancellationToken.None)).Kilograms);

        // Once disconnected, a read throws IOException instead of returning a weight.
        scale.Connected = false;
        await Assert.ThrowsAsync<IOException>(() => scale.ReadStableAsync(TimeSpan.FromSeconds(1), CancellationToken.None));
    }

    [Fact]
    public async Task Printer_keeps_only_printed_jobs()
    {
        var printer = new SimulatedReceiptPrinter();
        // The payload bytes are opaque to the simulator; only the job id comes back in the result.
        var job = new PrintJob("job-1", "sim", [0x1B, 0x40], "application/vnd.escpos");
        Assert.Equal(new PrintResult(OperationOutcome.Succeeded, "job-1", "Simulated"), await printer.PrintAsync(job, CancellationToken.None));

        printer.Connected = false;
        // The with-expression copies the job under a new id. While disconnected, printing reports
        // Failed instead of throwing.
        Assert.Equal(OperationOutcome.Failed, (await printer.PrintAsync(job with { Id = "job-2" }, CancellationToken.None)).Outcome);
        // The failed job-2 is not recorded, so Jobs holds only the job that printed.
        Assert.Equal(["job-1"], printer.Jobs.Select(item => item.Id));
    }

    [Fact]
    public async Task Payment_terminal_and_fiscal_provider_answer_with_the_next_outcome()
    {
        var terminal = new SimulatedPaymentTerminal();
        var purchase = await terminal.PurchaseAsync(500m, "KZT", "op-1", CancellationToken.None);
        // The reference is "SIM-" plus the operation id, which the refund below passes back.
        Assert.Equal(new PaymentAttempt(OperationOutcome.Succeeded, "op-1", "SIM-op-1", "SIMULATOR", "Succeeded"), purchase);
        // NextOutcome set after the purchase governs the refund that follows.
        terminal.NextOutcome = OperationOutcome.Declined;
        Assert.Equal(OperationOutcome.Declined, (await terminal.RefundAsync(500m, "KZT", "SIM-op-1", "op-2", CancellationToken.None)).Outcome);

        var fiscal = new SimulatedFiscalProvider();
        var sale = await fiscal.SubmitSaleAsync("fo-1", "{}", CancellationToken.None);
        Assert.Equal(("SIM-FISCAL-fo-1", "SIM-SIGN", OperationOutcome.Succeeded), (sale.ExternalId, sale.FiscalSign, sale.Outcome));
        fiscal.NextOutcome = OperationOutcome.Unknown;
        // The status message is the name of the chosen outcome.
        Assert.Equal("Unknown", (await fiscal.GetStatusAsync("fo-1", CancellationToken.None)).Message);
    }

    [Fact]
    public async Task Nkt_catalog_finds_by_code_and_searches_names()
    {
        var catalog = new SimulatedNktCatalog();
        // The code is given in lower case and still matches, so the lookup ignores case. An
        // unknown code yields null.
        Assert.Equal("Мука пшеничная", (await catalog.FindByCodeAsync("kztin-000001", CancellationToken.None))?.NameRu);
        Assert.Null(await catalog.FindByCodeAsync("KZTIN-999999", CancellationToken.None));
        // The search term matches only the second catalog product.
        Assert.Equal(["KZTIN-000002"], (await catalog.SearchAsync("масло", CancellationToken.None)).Select(product => product.Code));
    }

    [Fact]
    public async Task Barcode_scanner_delivers_scans_emitted_before_reading()
    {
        var scanner = new SimulatedBarcodeScanner();
        // The scan is emitted before anyone enumerates, so it must be buffered for a later reader.
        scanner.Emit("4600000000001");
        // The token bounds the wait to five seconds so a lost scan cannot hang the test.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await foreach (var scan in scanner.Scans(cancellation.Token))
        {
            Assert.Equal(("4600000000001", "sim-scanner"), (scan.Barcode, scan.DeviceId));
            // Breaking after the first scan ends the otherwise open-ended enumeration.
            break;
        }
    }
}
