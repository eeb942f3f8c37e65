/*
 * Bundles a device identifier with an ordered list of commands into one push request body under
 * camelCase keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

public sealed record CoreSyncV2PushRequest(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("commands")] IReadOnlyList<CoreSyncV2Command> Commands);
