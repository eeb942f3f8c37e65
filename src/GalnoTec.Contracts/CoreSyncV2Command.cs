/*
 * Carries one command queued for a push, keyed in snake_case JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Command stays an unparsed JsonElement, so any JSON shape passes deserialization.
/// </summary>
public sealed record CoreSyncV2Command(
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("command_type")] string CommandType,
    [property: JsonPropertyName("command")] JsonElement Command);
