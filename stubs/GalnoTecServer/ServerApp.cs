// Stand-in for the GalnoTec server: an in-memory ASP.NET Core minimal API with the routes that
// GalnoTec.ServerClient calls, under /api/: auth/login, auth/refresh, sync (V1 push), sync/pull,
// sync/bootstrap, sync/device-health, sync/core-v2/capabilities, sync/core-v2/bootstrap,
// sync/core-v2/pull, sync/core-v2/push. The sync routes need a live access token.
// Options: --urls URL, --user EMAIL:PASSWORD (repeatable), --seed FILE (a JSON object of table
// name to an array of rows, each with an "id"), --access-token-lifetime SECONDS (default 900).
using System.Globalization;
using System.Text.Json;
using GalnoTec.Contracts;
using Microsoft.AspNetCore.Http.Json;

namespace GalnoTec.Stubs;

public static class ServerApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<JsonOptions>(options =>
        {
            var sync = SyncJson.CreateOptions();
            options.SerializerOptions.DefaultIgnoreCondition = sync.DefaultIgnoreCondition;
            options.SerializerOptions.Converters.Add(sync.Converters[0]);
        });
        var users = args.Select((value, index) => (value, index))
            .Where(arg => arg.value == "--user" && arg.index + 1 < args.Length)
            .Select(arg => args[arg.index + 1].Split(':', 2))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
        var lifetime = TimeSpan.FromSeconds(double.Parse(builder.Configuration["access-token-lifetime"] ?? "900", CultureInfo.InvariantCulture));
        var store = new ServerStore(users, lifetime);
        if (builder.Configuration["seed"] is { } seed)
        {
            var tables = JsonSerializer.Deserialize<Dictionary<string, JsonElement[]>>(File.ReadAllText(seed)) ?? [];
            foreach (var (table, rows) in tables)
            {
                foreach (var row in rows)
                {
                    store.Apply(table, row.GetProperty("id").ToString(), "create", row);
                }
            }
        }

        builder.Services.AddSingleton(store);
        var app = builder.Build();
        MapAuth(app, store);
        var sync = app.MapGroup("/api/sync").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && store.IsLive(header["Bearer ".Length..])
                ? await next(context)
                : Results.Json(new { error = "unauthorized" }, statusCode: 401);
        });
        MapSyncV1(sync, store);
        MapCoreV2(sync, store);
        return app;
    }

    private static void MapAuth(WebApplication app, ServerStore store)
    {
        app.MapPost("/api/auth/login", (LoginRequestV1 request) =>
            store.Login(request.Email, request.Password, request.DeviceId) is { } tokens
                ? Results.Json(new LoginResponseV1(tokens.Access, tokens.Access, tokens.Refresh))
                : Results.Json(new { error = "invalid_credentials" }, statusCode: 401));
        app.MapPost("/api/auth/refresh", (RefreshTokenRequestV1 request) =>
            store.Refresh(request.RefreshToken, request.DeviceId) is { } tokens
                ? Results.Json(new RefreshTokenResponseV1(true, tokens.Access, tokens.Access, "Bearer", store.AccessTokenLifetimeSeconds, tokens.Refresh, store.RefreshTokenLifetimeSeconds, request.DeviceId ?? string.Empty))
                : Results.Json(new { error = "invalid_refresh_token" }, statusCode: 401));
    }

    private static void MapSyncV1(RouteGroupBuilder sync, ServerStore store)
    {
        sync.MapGet("/bootstrap", (string? cursor, string? include, int? limit) =>
        {
            var tables = include?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            var (rows, hasMore, _, now) = store.LiveRows(Number(cursor), Math.Clamp(limit ?? 500, 1, 500), tables);
            return new SyncBootstrapResponseV1(true, false, Group(rows), rows.Select(row => row.Table).Distinct().ToArray(),
                rows.Count > 0 ? rows[^1].Row.Revision.ToString(CultureInfo.InvariantCulture) : cursor ?? "0", hasMore, now, now);
        });
        sync.MapGet("/pull", (DateTimeOffset? since, string? cursor, int? limit) =>
        {
            var after = cursor is not null ? Number(cursor) : since is { } time ? store.RevisionAt(time) : 0;
            var (changes, hasMore, now) = store.ChangesBetween(after, long.MaxValue, Math.Clamp(limit ?? 500, 1, 500));
            var next = (changes.Count > 0 ? changes[^1].Revision : after).ToString(CultureInfo.InvariantCulture);
            return new SyncPullResponseV1(true, false,
                changes.Select(change => new SyncChangeV1(change.Table, change.Operation, change.Data, change.Operation == "delete")).ToArray(),
                next, next, hasMore, now, now);
        });
        sync.MapPost("", (SyncPushRequestV1 request) =>
        {
            var repeated = 0;
            var results = request.Operations.Select(operation =>
            {
                var (result, again) = store.OnceByOperation(operation.OperationId, () =>
                {
                    if (operation.Data is not { ValueKind: JsonValueKind.Object } data || !data.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
                    {
                        return new SyncOperationResultV1(operation.OperationId, false, "The operation's data needs a string id.", ErrorCode: "invalid_payload");
                    }

                    store.Apply(operation.Table, id.GetString()!, operation.Operation.ToString(), data);
                    return new SyncOperationResultV1(operation.OperationId, true, ServerRecordId: id.GetString());
                });
                repeated += again ? 1 : 0;
                return result;
            }).ToArray();
            var now = store.Now();
            var succeeded = results.Count(result => result.Success);
            return new SyncPushResponseV1(true, results, Summary: new SyncSummaryV1(results.Length, succeeded, results.Length - succeeded, repeated), ServerTime: now, SyncedAt: now);
        });
        sync.MapPost("/device-health", (HttpRequest http, JsonElement report) =>
        {
            var deviceId = http.Headers["X-GalnoTec-Device-Id"].FirstOrDefault()
                ?? (report.ValueKind == JsonValueKind.Object && report.TryGetProperty("deviceId", out var id) ? id.ToString() : "unknown");
            store.ReportHealth(deviceId, report);
            return Results.Json(new { success = true });
        });
    }

    private static void MapCoreV2(RouteGroupBuilder sync, ServerStore store)
    {
        sync.MapGet("/core-v2/capabilities", () => new CoreSyncV2Capabilities(true, true, 2, 100, 200, true, string.Empty, store.Now()));
        sync.MapGet("/core-v2/bootstrap", (string? cursor, int? limit) =>
        {
            var (rows, hasMore, watermark, now) = store.LiveRows(Number(cursor), Math.Clamp(limit ?? 200, 1, 200), null);
            return new CoreSyncV2BootstrapPage(2, true, "snapshot-" + watermark.ToString(CultureInfo.InvariantCulture), now, watermark, Group(rows),
                rows.Count > 0 ? rows[^1].Row.Revision.ToString(CultureInfo.InvariantCulture) : cursor ?? "0", hasMore);
        });
        sync.MapGet("/core-v2/pull", (long? cursor, long? watermark, int? limit) =>
        {
            var after = cursor ?? 0;
            var upTo = watermark ?? store.Revision;
            var (changes, hasMore, _) = store.ChangesBetween(after, upTo, Math.Clamp(limit ?? 100, 1, 200));
            var next = changes.Count > 0 ? changes[^1].Revision : Math.Max(after, upTo);
            return new CoreSyncV2DataResponse<CoreSyncV2PullResult>(new CoreSyncV2PullResult(2, false, after, next, upTo, hasMore,
                changes.Select(change => new CoreSyncV2Change(change.Revision, change.Table, change.Id, change.Operation, change.Version,
                    ServerStore.Hash(change.Data), change.Data, change.Data, change.At)).ToArray()));
        });
        // A command is {"entity_type", "entity_id", "operation": "create|update|delete", "payload"}.
        sync.MapPost("/core-v2/push", (CoreSyncV2PushRequest request) =>
            new CoreSyncV2DataResponse<CoreSyncV2PushResult>(new CoreSyncV2PushResult(2, request.Commands.Select((command, index) =>
                store.OnceByKey(command.IdempotencyKey, index, () =>
                {
                    var body = command.Command;
                    if (body.ValueKind != JsonValueKind.Object ||
                        !body.TryGetProperty("entity_type", out var type) || type.ValueKind != JsonValueKind.String ||
                        !body.TryGetProperty("entity_id", out var id) || id.ValueKind != JsonValueKind.String ||
                        !body.TryGetProperty("operation", out var operation) || operation.GetString() is not ("create" or "update" or "delete"))
                    {
                        return new CoreSyncV2CommandResult(index, command.IdempotencyKey, command.CommandType, "rejected", null, null, false,
                            "A command needs entity_type, entity_id and an operation of create, update or delete.");
                    }

                    var change = store.Apply(type.GetString()!, id.GetString()!, operation.GetString()!,
                        body.TryGetProperty("payload", out var payload) ? payload : default);
                    return new CoreSyncV2CommandResult(index, command.IdempotencyKey, command.CommandType, "applied", id.GetString(), change?.Revision, false, null);
                })).ToArray())));
    }

    private static long Number(string? cursor) =>
        long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static Dictionary<string, JsonElement[]> Group(IEnumerable<(string Table, ServerStore.Row Row)> rows) =>
        rows.GroupBy(row => row.Table).ToDictionary(group => group.Key, group => group.Select(row => row.Row.Data).ToArray());
}
