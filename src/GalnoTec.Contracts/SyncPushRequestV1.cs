/*
 * Bundles a device's sync operations into one push request body.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// LastSyncAt and IncludeServerChanges are nullable and default to null, so callers may leave them
/// out.
/// </summary>
public sealed record SyncPushRequestV1(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("operations")] IReadOnlyList<SyncOperationV1> Operations,
    [property: JsonPropertyName("lastSyncAt")] DateTimeOffset? LastSyncAt = null,
    [property: JsonPropertyName("includeServerChanges")] bool? IncludeServerChanges = null);
