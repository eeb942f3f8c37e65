namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// How long one measured scenario took.
/// </summary>
public sealed record SqlitePerformanceSample(string Scenario, TimeSpan Elapsed);
