using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// JSON names are refresh_token and device_id; device_id may be null.
/// </summary>
public sealed record RefreshTokenRequestV1(
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("device_id")] string? DeviceId);
