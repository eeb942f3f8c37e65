/*
 * Defines the sync wire contracts as immutable records that System.Text.Json serializes, with
 * JsonPropertyName attributes fixing each JSON key independently of the C# property name. Push
 * responses report per-operation results, with optional server changes and a summary. Pull
 * responses carry a page of changes plus cursor and paging fields. SyncChangeV1 is the change
 * shape shared by both responses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Four independent counts for a push. Nothing here enforces any arithmetic relation between them.
/// </summary>
public sealed record SyncSummaryV1(
    [property: JsonPropertyName("processed")] int Processed,
    [property: JsonPropertyName("succeeded")] int Succeeded,
    [property: JsonPropertyName("failed")] int Failed,
    [property: JsonPropertyName("deduplicated")] int Deduplicated
);

/// <summary>
/// Only Success and Results are required. Every other member defaults to null or false, so a
/// minimal response needs just those two.
/// </summary>
public sealed record SyncPushResponseV1(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("results")] IReadOnlyList<SyncOperationResultV1> Results,
    [property: JsonPropertyName("serverChanges")] IReadOnlyList<SyncChangeV1>? ServerChanges = null,
    [property: JsonPropertyName("summary")] SyncSummaryV1? Summary = null,
    [property: JsonPropertyName("serverTime")] DateTimeOffset? ServerTime = null,
    [property: JsonPropertyName("syncedAt")] DateTimeOffset? SyncedAt = null,
    [property: JsonPropertyName("cursor")] string? Cursor = null,
    [property: JsonPropertyName("hasMore")] bool HasMore = false,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string>? Warnings = null,
    [property: JsonPropertyName("requiresRepair")] bool RequiresRepair = false
);

/// <summary>
/// Data stays a raw JsonElement, so a row's shape is not fixed per Table. Deleted maps to the
/// underscored "_deleted" key.
/// </summary>
public sealed record SyncChangeV1(
    [property: JsonPropertyName("table")] string Table,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("_deleted")] bool Deleted = false
);

/// <summary>
/// Unlike the push response, ServerTime and SyncedAt are required and non-nullable here.
/// </summary>
public sealed record SyncPullResponseV1(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("partialSuccess")] bool PartialSuccess,
    [property: JsonPropertyName("changes")] IReadOnlyList<SyncChangeV1> Changes,
    [property: JsonPropertyName("cursor")] string? Cursor,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime,
    [property: JsonPropertyName("syncedAt")] DateTimeOffset SyncedAt,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string>? Warnings = null,
    [property: JsonPropertyName("tableErrors")] IReadOnlyList<SyncTableErrorV1>? TableErrors = null,
    [property: JsonPropertyName("error")] string? Error = null
);
