/*
 * Describes one sync operation's outcome as camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Only OperationId and Success must be given; Error, ServerRecordId and ErrorCode default to null.
/// </summary>
public sealed record SyncOperationResultV1(
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("serverRecordId")] string? ServerRecordId = null,
    [property: JsonPropertyName("errorCode")] string? ErrorCode = null);
