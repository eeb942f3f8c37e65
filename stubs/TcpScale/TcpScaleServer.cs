// Stand-in for a network scale: it speaks the line protocol that GalnoTec.Hardware.Windows'
// TcpScaleAdapter speaks. One command per line, one answer line each, ASCII, dot decimals:
//   W        net weight   -> "ST <kg>" stable, "US <kg>" while settling
//   Z        zero         -> "OK"  the present load becomes zero and the tare is cleared
//   T <kg>   tare         -> "OK"
//   other                 -> "ER <reason>"
// The net weight is the load on the platter less the zero and the tare.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalnoTec.Stubs;

public sealed class TcpScaleServer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stopping = new();
    private readonly Lock gate = new();
    private readonly Task serving;
    private decimal load;
    private decimal zero;
    private decimal tare;

    public TcpScaleServer(IPAddress address, int port)
    {
        listener = new TcpListener(address, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        serving = ServeAsync();
    }

    public int Port { get; }

    /// <summary>Kilograms on the platter.</summary>
    public decimal Load
    {
        get { lock (gate) return load; }
        set { lock (gate) load = value; }
    }

    /// <summary>A scale that is not stable answers "US" until it is.</summary>
    public bool Stable { get; set; } = true;

    public string Answer(string command)
    {
        lock (gate)
        {
            var parts = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            switch (parts)
            {
                case ["W"]:
                    return (Stable ? "ST " : "US ") + (load - zero - tare).ToString("0.000", CultureInfo.InvariantCulture);
                case ["Z"]:
                    zero = load;
                    tare = 0m;
                    return "OK";
                case ["T", var value] when decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var kilograms) && kilograms >= 0:
                    tare = kilograms;
                    return "OK";
                case ["T", ..]:
                    return "ER bad_tare";
                default:
                    return "ER unknown_command";
            }
        }
    }

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stopping.Token);
                _ = ServeClientAsync(client);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ServeClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                await using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                while (await reader.ReadLineAsync(stopping.Token) is { } line)
                {
                    await writer.WriteLineAsync(Answer(line));
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        listener.Stop();
        await serving;
    }
}
