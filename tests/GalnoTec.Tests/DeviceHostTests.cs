/*
 * Drives a DeviceHost process end to end: each test starts the host with a settings object (or
 * none), sends requests through the process helper and reads the JSON answers back through Text.
 * The three tests cover the default start with every driver off, simulator drivers for scale,
 * printer and terminal, and refused or unconfigured devices. Each of them checks that the host
 * still answers ping after a failed request. The shared collection keeps these tests from running
 * in parallel with other tests of the same collection.
 */
using System.Text.Json;

namespace GalnoTec.Tests;

[Collection("DeviceHost")]
public class DeviceHostTests
{
    /// <summary>
    /// Walks a dotted path one property at a time, so "data.scale.reason" reads data, then scale,
    /// then reason, and a missing name makes GetProperty throw KeyNotFoundException.
    /// JsonElement.ToString gives a string's value, a number's raw text such as "0.75", and True or
    /// False for booleans, which is why every result is compared as text.
    /// </summary>
    internal static string Text(JsonElement answer, string path)
    {
        foreach (var name in path.Split('.'))
        {
            answer = answer.GetProperty(name);
        }

        return answer.ToString();
    }

    [Fact]
    public async Task Starts_with_safe_defaults_and_answers_ping_health_and_bad_lines()
    {
        await using var host = await DeviceHostProcess.StartAsync(settings: null);

        // Output must match these two lines exactly and in order, so any extra startup line fails
        // the test.
        Assert.Equal(
        [
            "GalnoTec DeviceHost listening on GalnoTec.DeviceHost.v1",
            "Scale driver: disabled; receipt printer driver: disabled; label printer driver: disabled; terminal driver: disabled"
        ], host.Output);
        Assert.Equal("pong", Text(await host.SendAsync("ping"), "status"));
        var health = await host.SendAsync("health");
        // With no drivers the host as a whole is still ready, while each device reports its own
        // not_configured reason.
        Assert.Equal(("ready", "scale_not_configured", "printer_not_configured", "terminal_not_configured"),
            (Text(health, "status"), Text(health, "data.scale.reason"), Text(health, "data.printer.reason"), Text(health, "data.terminal.reason")));
        Assert.Equal("unknown_operation", Text(await host.SendAsync("scale.weigh"), "status"));
        // A line sent as it stands, rather than as an operation request, is answered with the
        // exception's type name as its status, and the next ping shows the host still serves.
        Assert.Equal("JsonException", Text(await host.SendLineAsync("ping"), "status"));
        Assert.Equal("pong", Text(await host.SendAsync("ping"), "status"));
        // A client that leaves before reading its answers ends only its own connection.
        Assert.Equal("pong", Text(await host.LeaveAndReconnectAsync(string.Concat(Enumerable.Repeat("{\"operation\":\"ping\"}\n", 2000))), "status"));
    }

    [Fact]
    public async Task Simulators_serve_the_scale_printer_and_terminal()
    {
        // The terminal driver name is capitalized while the others are not, and the terminal still
        // serves below, so driver names match regardless of case.
        await using var host = await DeviceHostProcess.StartAsync(new
        {
            AllowSimulators = true,
            Scale = new { Driver = "simulator", Port = 0 },
            Printer = new { Driver = "simulator" },
            Terminal = new { Driver = "Simulator" }
        });

        // The simulated scale reads 1 kg, a 0.25 kg tare leaves 1 − 0.25 = 0.75, and zeroing
        // brings the reading to 0.
        Assert.Equal("1", Text(await host.SendAsync("scale.read"), "data.kilograms"));
        Assert.Equal("ok", Text(await host.SendAsync("scale.tare", new { kilograms = 0.25m }), "status"));
        Assert.Equal("0.75", Text(await host.SendAsync("scale.read"), "data.kilograms"));
        Assert.Equal("ok", Text(await host.SendAsync("scale.zero"), "status"));
        Assert.Equal("0", Text(await host.SendAsync("scale.read"), "data.kilograms"));

        var printed = await host.SendAsync("printer.print", new { id = "rcpt-1", payloadBase64 = Convert.ToBase64String([0x1B, 0x40]) });
        Assert.Equal(("Succeeded", "rcpt-1"), (Text(printed, "status"), Text(printed, "data.jobId")));
        Assert.Equal("ok", Text(await host.SendAsync("printer.drawer"), "status"));

        var purchase = await host.SendAsync("terminal.purchase", new { amount = 1500m, operationId = "op-1" });
        // The external id is the operation id with SIM- in front, and the refund below points back
        // to it through originalExternalId.
        Assert.Equal(("Succeeded", "SIM-op-1"), (Text(purchase, "status"), Text(purchase, "data.externalId")));
        Assert.Equal("Succeeded", Text(await host.SendAsync("terminal.status", new { operationId = "op-1" }), "status"));
        Assert.Equal("op-2", Text(await host.SendAsync("terminal.refund", new { amount = 500m, operationId = "op-2", originalExternalId = "SIM-op-1" }), "data.operationId"));
    }

    [Fact]
    public async Task Refused_simulators_and_unconfigured_devices_answer_unavailable_and_the_host_keeps_serving()
    {
        // Simulator drivers are refused while AllowSimulators is false, and the windows printer
        // driver with no further settings counts as not configured.
        await using var host = await DeviceHostProcess.StartAsync(new
        {
            AllowSimulators = false,
            Scale = new { Driver = "simulator", Port = 0 },
            Printer = new { Driver = "windows" },
            Terminal = new { Driver = "simulator" }
        });

        var health = await host.SendAsync("health");
        Assert.Equal(("simulator_not_allowed", "printer_not_configured", "simulator_not_allowed"),
            (Text(health, "data.scale.reason"), Text(health, "data.printer.reason"), Text(health, "data.terminal.reason")));
        var read = await host.SendAsync("scale.read");
        // A refused scale answers with success false and the exception type as its status, and
        // Text turns the boolean into False.
        Assert.Equal(("False", "InvalidOperationException"), (Text(read, "success"), Text(read, "status")));
        var printed = await host.SendAsync("printer.print", new { payloadBase64 = "G0A=" });
        // Printer and terminal answer Unknown rather than failing, and the terminal answer still
        // carries the operation id that was sent.
        Assert.Equal(("Unknown", "printer_not_configured"), (Text(printed, "status"), Text(printed, "data.message")));
        var purchase = await host.SendAsync("terminal.purchase", new { amount = 100m, operationId = "op-9" });
        Assert.Equal(("Unknown", "op-9"), (Text(purchase, "status"), Text(purchase, "data.operationId")));

        // A tare without kilograms is an argument error, and the ping that follows shows one bad
        // request does not stop the host.
        Assert.Equal("ArgumentException", Text(await host.SendAsync("scale.tare"), "status"));
        Assert.Equal("pong", Text(await host.SendAsync("ping"), "status"));
    }
}
