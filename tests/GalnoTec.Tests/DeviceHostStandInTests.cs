using System.Net;
using System.Net.Sockets;
using GalnoTec.Security.Windows;
using GalnoTec.Stubs;
using Microsoft.AspNetCore.Builder;
using static GalnoTec.Tests.DeviceHostTests;

namespace GalnoTec.Tests;

/// <summary>The DeviceHost's real drivers, each on its stand-in.</summary>
[Collection("DeviceHost")]
public class DeviceHostStandInTests
{
    /// <summary>
    /// The terminal is started with this token and the host gets it from the store, so the two must
    /// match.
    /// </summary>
    private const string Token = "terminal-secret";

    private static async Task<(DeviceHostProcess Host, string Spool)> StartHostAsync(object scale, object printer, object terminal)
    {
        var spool = Directory.CreateTempSubdirectory("galnotec-spool-").FullName;
        // The test reads the receipt printer's output from a spool subfolder named after the
        // printer.
        Directory.CreateDirectory(Path.Combine(spool, "Receipt-80"));
        var host = await DeviceHostProcess.StartAsync(
            new { AllowSimulators = false, Scale = scale, Printer = printer, Terminal = terminal },
            new Dictionary<string, string> { ["GALNOTEC_SPOOL_DIR"] = spool });
        return (host, spool);
    }

    /// <summary>The token goes into the store the host reads at start, as the desktop app puts it there.</summary>
    private static async Task StoreTerminalTokenAsync()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The environment is process-wide, so it is set only for the store call and restored in
        // finally. This must run before the host starts, because the host reads the token at
        // start.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DeviceHostProcess.DataDirectory);
        try
        {
            var store = new WindowsAccessTokenStore("payment-terminal");
            await store.SetAsync(Token);
            Assert.Equal(Token, await store.GetAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public async Task Real_drivers_weigh_print_and_take_payments_on_the_stand_ins()
    {
        // Port 0 takes a free port, read back from Port and Urls after start.
        await using var scale = new TcpScaleServer(IPAddress.Loopback, 0) { Load = 1.5m };
        await using var terminal = PaymentTerminalApp.Create(["--urls", "http://127.0.0.1:0", "--token", Token]);
        await terminal.StartAsync();
        await StoreTerminalTokenAsync();
        var (host, spool) = await StartHostAsync(
            new { Driver = "tcp", Host = "127.0.0.1", scale.Port },
            new { Driver = "windows", Name = "Receipt-80" },
            new { Driver = "http", BaseUrl = terminal.Urls.Single(), TimeoutSeconds = 10 });
        await using var _ = host;

        var health = await host.SendAsync("health");
        Assert.Equal(("True", "True", "True"), (Text(health, "data.scale.isReady"), Text(health, "data.printer.isReady"), Text(health, "data.terminal.isReady")));

        // Tare 0.2 gives 1.5 − 0.2 = 1.3. After zero at 1.5, a load of 2.25 reads 0.75, so zero
        // replaces the tare.
        Assert.Equal("1.500", Text(await host.SendAsync("scale.read"), "data.kilograms"));
        await host.SendAsync("scale.tare", new { kilograms = 0.2m });
        Assert.Equal("1.300", Text(await host.SendAsync("scale.read"), "data.kilograms"));
        await host.SendAsync("scale.zero");
        scale.Load = 2.25m;
        Assert.Equal("0.750", Text(await host.SendAsync("scale.read"), "data.kilograms"));

        byte[] receipt = [0x1B, 0x40, 0xD0, 0x9C, 0x0A, 0x1D, 0x56, 0x00];
        Assert.Equal("Succeeded", Text(await host.SendAsync("printer.print", new { id = "r-1", payloadBase64 = Convert.ToBase64String(receipt) }), "status"));
        Assert.Equal("ok", Text(await host.SendAsync("printer.drawer"), "status"));
        var documents = Directory.GetFiles(Path.Combine(spool, "Receipt-80")).Select(File.ReadAllBytes).ToArray();
        // One file holds the receipt and the other the drawer command.
        Assert.Equal(2, documents.Length);
        Assert.Contains(documents, document => document.SequenceEqual(receipt));
        Assert.Contains(documents, document => document.SequenceEqual(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }));

        var purchase = await host.SendAsync("terminal.purchase", new { amount = 1500m, operationId = "op-1" });
        var externalId = Text(purchase, "data.externalId");
        Assert.Equal("Succeeded", Text(purchase, "status"));
        // A repeated operationId returns the first answer, so the same externalId comes back.
        Assert.Equal(externalId, Text(await host.SendAsync("terminal.purchase", new { amount = 1500m, operationId = "op-1" }), "data.externalId"));
        Assert.Equal("Succeeded", Text(await host.SendAsync("terminal.status", new { operationId = "op-1" }), "status"));
        Assert.Equal("Failed", Text(await host.SendAsync("terminal.status", new { operationId = "op-never" }), "status"));
        // 1000 of 1500 is refunded, leaving 500, so the 600 below is declined.
        Assert.Equal("Succeeded", Text(await host.SendAsync("terminal.refund", new { amount = 1000m, operationId = "op-2", originalExternalId = externalId }), "status"));
        var beyond = await host.SendAsync("terminal.refund", new { amount = 600m, operationId = "op-3", originalExternalId = externalId });
        Assert.Equal(("Declined", "refund_exceeds_original"), (Text(beyond, "status"), Text(beyond, "data.message")));
        // A zero amount is answered with 400, which the host reports as Failed, not Declined.
        Assert.Equal("Failed", Text(await host.SendAsync("terminal.purchase", new { amount = 0m, operationId = "op-4" }), "status"));
    }

    [Fact]
    public async Task Unreachable_scale_unknown_printer_and_silent_terminal_are_reported_not_guessed()
    {
        // This listener accepts connections but never answers, so the purchase times out after 1 s
        // with its outcome unknown.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        int closedPort;
        // Disposing the probe frees its port, giving an address where nothing listens.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var (host, _) = await StartHostAsync(
            new { Driver = "tcp", Host = "127.0.0.1", Port = closedPort },
            new { Driver = "windows", Name = "Missing-Printer" },
            new { Driver = "http", BaseUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", TimeoutSeconds = 1 });
        await using var _ = host;

        var health = await host.SendAsync("health");
        Assert.Equal(("False", "Unreachable"), (Text(health, "data.scale.isReady"), Text(health, "data.scale.status")));
        Assert.Equal("False", Text(health, "data.printer.isReady"));
        Assert.Equal("Failed", Text(await host.SendAsync("printer.print", new { payloadBase64 = "G0A=" }), "status"));
        // The drawer failure on a missing printer carries the exception type as its status.
        Assert.Equal("IOException", Text(await host.SendAsync("printer.drawer"), "status"));

        var purchase = await host.SendAsync("terminal.purchase", new { amount = 1500m, operationId = "op-silent" });
        Assert.Equal(("Unknown", "op-silent"), (Text(purchase, "status"), Text(purchase, "data.operationId")));
    }
}
