/*
 * Describes the JSON shape of a bootstrap sync reply: per-table row arrays kept as raw JsonElement
 * values, the list of tables, a cursor with a more-pages flag, two timestamps, and optional
 * warnings and per-table errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Warnings and TableErrors are the only optional members and default to null; Data leaves each
/// table's rows as undecoded JSON, so their typing is left to the reader.
/// </summary>
public sealed record SyncBootstrapResponseV1(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("partialSuccess")] bool PartialSuccess,
    [property: JsonPropertyName("data")] IReadOnlyDictionary<string, JsonElement[]> Data,
    [property: JsonPropertyName("tables")] IReadOnlyList<string> Tables,
    [property: JsonPropertyName("cursor")] string Cursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime,
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string>? Warnings = null,
    [property: JsonPropertyName("tableErrors")] IReadOnlyList<SyncTableErrorV1>? TableErrors = null);

/// <summary>
/// Pairs a table name with the error text reported for that table.
/// </summary>
public sealed record SyncTableErrorV1(
    [property: JsonPropertyName("table")] string Table,
    [property: JsonPropertyName("error")] string Error);
