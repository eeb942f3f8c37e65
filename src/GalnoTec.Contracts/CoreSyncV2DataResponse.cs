/*
 * Wraps any payload type under a single JSON "data" property.
 */
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

public sealed record CoreSyncV2DataResponse<T>([property: JsonPropertyName("data")] T Data);
