/*
 * Describes one change to a named table for sync, serialized with camelCase names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// OperationId travels as JSON "id"; Data stays an untyped JsonElement, and the last three fields
/// default to null.
/// </summary>
public sealed record SyncOperationV1(
    [property: JsonPropertyName("id")] string OperationId,
    [property: JsonPropertyName("table")] string Table,
    [property: JsonPropertyName("operation")] SyncOperationKind Operation,
    [property: JsonPropertyName("data")] JsonElement? Data = null,
    [property: JsonPropertyName("createdAt")] DateTimeOffset? CreatedAt = null,
    [property: JsonPropertyName("businessKey")] string? BusinessKey = null);
