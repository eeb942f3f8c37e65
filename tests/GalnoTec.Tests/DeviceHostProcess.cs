using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalnoTec.Tests;

/// <summary>
/// The built DeviceHost in a process of its own, with its settings in a file, and one client
/// connection to its pipe.
/// </summary>
internal sealed class DeviceHostProcess : IAsyncDisposable
{
    public const string DefaultPipeName = "GalnoTec.DeviceHost.v1";
    private readonly Process process;
    private readonly string pipeName;
    private NamedPipeClientStream pipe;
    private StreamReader reader;
    private StreamWriter writer;

    private DeviceHostProcess(Process process, string pipeName, NamedPipeClientStream pipe, List<string> output)
    {
        this.process = process;
        this.pipeName = pipeName;
        this.pipe = pipe;
        Output = output;
        reader = new StreamReader(pipe);
        writer = new StreamWriter(pipe) { AutoFlush = true };
    }

    public List<string> Output { get; }

    /// <summary>
    /// This is one folder per test run, shared by every host started here and used as their
    /// XDG_DATA_HOME.
    /// </summary>
    public static string DataDirectory { get; } = Directory.CreateTempSubdirectory("galnotec-host-").FullName;

    /// <summary>
    /// Null settings start the host without a settings file. Otherwise the settings get a pipe name
    /// of their own.
    /// </summary>
    public static async Task<DeviceHostProcess> StartAsync(object? settings, IReadOnlyDictionary<string, string>? environment = null)
    {
        var pipeName = DefaultPipeName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GalnoTec.Hardware.Host.dll"));
        if (settings is not null)
        {
            // Each configured host gets a unique pipe so that hosts started one after another
            // never connect to a stale pipe.
            pipeName = "galnotec-test-" + Guid.NewGuid().ToString("N");
            var node = JsonSerializer.SerializeToNode(settings)!.AsObject();
            node["PipeName"] = pipeName;
            node["StartAutomatically"] = true;
            var file = Path.Combine(DataDirectory, pipeName + ".json");
            await File.WriteAllTextAsync(file, new JsonObject { ["DeviceHost"] = node }.ToJsonString());
            start.ArgumentList.Add("--settings");
            start.ArgumentList.Add(file);
        }

        // This also points the host at the token store that StoreTerminalTokenAsync fills.
        start.Environment["XDG_DATA_HOME"] = DataDirectory;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        var process = Process.Start(start)!;
        var output = new List<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The "Scale driver:" line is taken as the sign that the host is ready. The same 30 s
        // budget covers this wait and the pipe connect.
        while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            output.Add(line);
            if (line.StartsWith("Scale driver:", StringComparison.Ordinal))
            {
                break;
            }
        }

        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        return new DeviceHostProcess(process, pipeName, pipe, output);
    }

    /// <summary>
    /// Writes the lines, leaves without reading their answers, then connects anew until the host
    /// answers a ping (a connection made while the host closes the old one may be reset).
    /// </summary>
    public async Task<JsonElement> LeaveAndReconnectAsync(string lines)
    {
        // The lines are written as given, so the caller supplies their newlines.
        await writer.WriteAsync(lines);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            // Closing the old pipe lets the host see the client leave before a new connection is
            // made.
            await pipe.DisposeAsync();
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            (reader, writer) = (new StreamReader(pipe), new StreamWriter(pipe) { AutoFlush = true });
            try
            {
                return await SendAsync("ping");
            }
            catch (IOException)
            {
                // Retries run every 100 ms until the 30 s token cancels, which then throws instead
                // of looping forever.
                await Task.Delay(100, timeout.Token);
            }
        }
    }

    public async Task<JsonElement> SendLineAsync(string line)
    {
        await writer.WriteLineAsync(line);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // A null line means the host closed the pipe without answering.
        var answer = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("DeviceHost closed the pipe.");
        // Clone lets the element outlive the parsed document.
        return JsonDocument.Parse(answer).RootElement.Clone();
    }

    public Task<JsonElement> SendAsync(string operation, object? payload = null) =>
        SendLineAsync(JsonSerializer.Serialize(new { operation, payload }));

    public async ValueTask DisposeAsync()
    {
        await pipe.DisposeAsync();
        // The host runs under the dotnet launcher, so the whole process tree is killed.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
    }
}
