using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Same snake_case keys as RefreshTokenResponseV1; access_token and token map to separate
/// properties.
/// </summary>
public sealed record LoginResponseV1(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("refresh_expires_in")] int RefreshExpiresIn,
    [property: JsonPropertyName("device_id")] string? DeviceId);
