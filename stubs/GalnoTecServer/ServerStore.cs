// Stand-in for the GalnoTec server: its in-memory state. One store of rows per table; every change
// takes the next global revision and is kept in order for pulls.
using System.Security.Cryptography;
using System.Text.Json;
using GalnoTec.Contracts;

namespace GalnoTec.Stubs;

public sealed class ServerStore
{
    public sealed record Row(JsonElement Data, long Revision, int Version);

    public sealed record Change(long Revision, string Table, string Id, string Operation, JsonElement Data, int Version, DateTimeOffset At);

    private sealed record Session(string Email, string? DeviceId, DateTimeOffset ExpiresAt);

    private readonly Lock gate = new();
    private readonly Dictionary<string, string> users;
    private readonly TimeSpan accessTokenLifetime;
    private readonly TimeSpan refreshTokenLifetime = TimeSpan.FromDays(30);
    private readonly Dictionary<string, Session> accessTokens = [];
    private readonly Dictionary<string, Session> refreshTokens = [];
    private readonly Dictionary<string, Dictionary<string, Row>> tables = [];
    private readonly List<Change> changes = [];
    private readonly Dictionary<string, SyncOperationResultV1> operationResults = [];
    private readonly Dictionary<string, CoreSyncV2CommandResult> commandResults = [];
    private DateTimeOffset lastTime = DateTimeOffset.MinValue;

    public ServerStore(IReadOnlyDictionary<string, string> users, TimeSpan accessTokenLifetime)
    {
        this.users = new Dictionary<string, string>(users, StringComparer.OrdinalIgnoreCase);
        this.accessTokenLifetime = accessTokenLifetime;
    }

    public long Revision { get; private set; }

    /// <summary>The last health report of each device.</summary>
    public Dictionary<string, JsonElement> DeviceHealth { get; } = [];

    public int AccessTokenLifetimeSeconds => (int)accessTokenLifetime.TotalSeconds;

    public int RefreshTokenLifetimeSeconds => (int)refreshTokenLifetime.TotalSeconds;

    /// <summary>Server time that never repeats, so a change is always later than a time read before it.</summary>
    public DateTimeOffset Now()
    {
        lock (gate)
        {
            return NextTime();
        }
    }

    public (string Access, string Refresh)? Login(string email, string password, string? deviceId)
    {
        lock (gate)
        {
            return users.TryGetValue(email, out var known) && known == password ? Issue(email, deviceId) : null;
        }
    }

    /// <summary>A refresh token works once: it is replaced by the new one.</summary>
    public (string Access, string Refresh)? Refresh(string refreshToken, string? deviceId)
    {
        lock (gate)
        {
            if (!refreshTokens.Remove(refreshToken, out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return null;
            }

            return Issue(session.Email, deviceId ?? session.DeviceId);
        }
    }

    public bool IsLive(string accessToken)
    {
        lock (gate)
        {
            return accessTokens.TryGetValue(accessToken, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Live rows after the cursor revision, oldest change first, and the time they were read.</summary>
    public (IReadOnlyList<(string Table, Row Row)> Rows, bool HasMore, long Watermark, DateTimeOffset At) LiveRows(long after, int limit, ISet<string>? include)
    {
        lock (gate)
        {
            var rows = tables
                .Where(table => include is null || include.Contains(table.Key))
                .SelectMany(table => table.Value.Values.Select(row => (table.Key, row)))
                .Where(entry => entry.row.Revision > after)
                .OrderBy(entry => entry.row.Revision)
                .ToList();
            return (rows.Take(limit).ToList(), rows.Count > limit, Revision, NextTime());
        }
    }

    /// <summary>Changes after one revision and up to another, oldest first, and the time they were read.</summary>
    public (IReadOnlyList<Change> Changes, bool HasMore, DateTimeOffset At) ChangesBetween(long after, long upTo, int limit)
    {
        lock (gate)
        {
            var found = changes.Where(change => change.Revision > after && change.Revision <= upTo).ToList();
            return (found.Take(limit).ToList(), found.Count > limit, NextTime());
        }
    }

    /// <summary>The revision before the first change made after the given time.</summary>
    public long RevisionAt(DateTimeOffset time)
    {
        lock (gate)
        {
            return changes.LastOrDefault(change => change.At <= time)?.Revision ?? 0;
        }
    }

    public IReadOnlyDictionary<string, JsonElement> Rows(string table)
    {
        lock (gate)
        {
            return tables.TryGetValue(table, out var rows) ? rows.ToDictionary(row => row.Key, row => row.Value.Data) : [];
        }
    }

    /// <summary>
    /// Creates or updates a row, the given fields over the stored ones, or deletes it. A delete of
    /// a row that is not there changes nothing and returns null.
    /// </summary>
    public Change? Apply(string table, string id, string operation, JsonElement data)
    {
        lock (gate)
        {
            var rows = tables.TryGetValue(table, out var found) ? found : tables[table] = [];
            var existing = rows.GetValueOrDefault(id);
            var delete = operation.Equals("delete", StringComparison.OrdinalIgnoreCase);
            if (delete && existing is null)
            {
                return null;
            }

            var values = existing?.Data.EnumerateObject().ToDictionary(property => property.Name, property => property.Value) ?? [];
            if (!delete && data.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in data.EnumerateObject())
                {
                    values[property.Name] = property.Value.Clone();
                }
            }

            values["id"] = JsonSerializer.SerializeToElement(id);
            var row = JsonSerializer.SerializeToElement(values);
            var change = new Change(++Revision, table, id, delete ? "delete" : existing is null ? "create" : "update", row, (existing?.Version ?? 0) + 1, NextTime());
            changes.Add(change);
            if (delete)
            {
                rows.Remove(id);
            }
            else
            {
                rows[id] = new Row(row, change.Revision, change.Version);
            }

            return change;
        }
    }

    /// <summary>Runs an operation once per id; a repeat gets the first result.</summary>
    public (SyncOperationResultV1 Result, bool Repeated) OnceByOperation(string operationId, Func<SyncOperationResultV1> apply)
    {
        lock (gate)
        {
            if (operationResults.TryGetValue(operationId, out var result))
            {
                return (result, true);
            }

            return (operationResults[operationId] = apply(), false);
        }
    }

    /// <summary>Runs a command once per idempotency key; a repeat is answered as a replay.</summary>
    public CoreSyncV2CommandResult OnceByKey(string key, int index, Func<CoreSyncV2CommandResult> apply)
    {
        lock (gate)
        {
            return commandResults.TryGetValue(key, out var result)
                ? result with { Index = index, Replay = true }
                : commandResults[key] = apply();
        }
    }

    public void ReportHealth(string deviceId, JsonElement report)
    {
        lock (gate)
        {
            DeviceHealth[deviceId] = report.Clone();
        }
    }

    public static string Hash(JsonElement value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    private DateTimeOffset NextTime()
    {
        var now = DateTimeOffset.UtcNow;
        lastTime = now > lastTime ? now : lastTime.AddTicks(1);
        return lastTime;
    }

    private (string Access, string Refresh) Issue(string email, string? deviceId)
    {
        var access = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var refresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        accessTokens[access] = new Session(email, deviceId, DateTimeOffset.UtcNow + accessTokenLifetime);
        refreshTokens[refresh] = new Session(email, deviceId, DateTimeOffset.UtcNow + refreshTokenLifetime);
        return (access, refresh);
    }
}
