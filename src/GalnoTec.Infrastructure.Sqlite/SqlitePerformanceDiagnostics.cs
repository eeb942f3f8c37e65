/*
 * Times a named operation from the call to Measure until the returned object is disposed. It then
 * raises the static Measured event with the scenario name and elapsed time, typically within a
 * using block.
 */
using System.Diagnostics;

namespace GalnoTec.Infrastructure.Sqlite;

public static class SqlitePerformanceDiagnostics
{
    public static event Action<SqlitePerformanceSample>? Measured;

    public static IDisposable Measure(string scenario)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scenario);
        return new Measurement(scenario);
    }

    private sealed class Measurement : IDisposable
    {
        private readonly string _scenario;
        private readonly Stopwatch _timer;
        private int _disposed;

        public Measurement(string scenario)
        {
            _scenario = scenario;
            _timer = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            // Only the first Dispose, even when called concurrently, stops the timer and reports;
            // later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _timer.Stop();
            // Exceptions thrown by subscribers are swallowed, so reporting cannot fail the
            // measured code's disposal.
            try { Measured?.Invoke(new SqlitePerformanceSample(_scenario, _timer.Elapsed)); }
            catch { }
        }
    }
}
