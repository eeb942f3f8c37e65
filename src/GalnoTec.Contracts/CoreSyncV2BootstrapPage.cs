/*
 * Maps one bootstrap snapshot page to and from JSON, with snake_case wire names set on each
 * property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Data keys strings to arrays of raw JsonElement rows, so rows stay untyped here; Cursor with
/// HasMore carries paging state.
/// </summary>
public sealed record CoreSyncV2BootstrapPage(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("bootstrap")] bool Bootstrap,
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    [property: JsonPropertyName("snapshot_at")] DateTimeOffset SnapshotAt,
    [property: JsonPropertyName("core_watermark")] long CoreWatermark,
    [property: JsonPropertyName("data")] IReadOnlyDictionary<string, JsonElement[]> Data,
    [property: JsonPropertyName("cursor")] string Cursor,
    [property: JsonPropertyName("has_more")] bool HasMore);
