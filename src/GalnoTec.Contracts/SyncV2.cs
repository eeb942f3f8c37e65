/*
 * Immutable System.Text.Json contracts for version 2 of a sync protocol: a push reply carrying a
 * list of per-command results, and a pull reply carrying a page of entity changes with cursor
 * fields. Each positional property is bound to a snake_case JSON name, so renaming a C# parameter
 * leaves the wire format unchanged, while editing a JsonPropertyName string changes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// ResourceId, SyncCursor and Error are nullable, so they deserialize to null when absent from the
/// JSON.
/// </summary>
public sealed record CoreSyncV2CommandResult(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("command_type")] string CommandType,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resource_id")] string? ResourceId,
    [property: JsonPropertyName("sync_cursor")] long? SyncCursor,
    [property: JsonPropertyName("replay")] bool Replay,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>
/// Results is declared as an interface; System.Text.Json fills it with a list when deserializing.
/// </summary>
public sealed record CoreSyncV2PushResult(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("results")] IReadOnlyList<CoreSyncV2CommandResult> Results);

/// <summary>
/// Payload and Projection stay untyped JSON; if either property is missing, the JsonElement has
/// ValueKind Undefined rather than Null.
/// </summary>
public sealed record CoreSyncV2Change(
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("entity_type")] string EntityType,
    [property: JsonPropertyName("entity_id")] string EntityId,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("payload_hash")] string PayloadHash,
    [property: JsonPropertyName("payload")] JsonElement Payload,
    [property: JsonPropertyName("projection")] JsonElement Projection,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset OccurredAt);

/// <summary>
/// A missing numeric property deserializes to 0 and a missing has_more or bootstrap to false.
/// </summary>
public sealed record CoreSyncV2PullResult(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("bootstrap")] bool Bootstrap,
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("next_cursor")] long NextCursor,
    [property: JsonPropertyName("watermark")] long Watermark,
    [property: JsonPropertyName("has_more")] bool HasMore,
    [property: JsonPropertyName("changes")] IReadOnlyList<CoreSyncV2Change> Changes);
