/*
 * Models the reply to a token refresh, with snake_case JSON keys for the access token, the refresh
 * token and the device.
 */
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// The access_token and token keys fill two separate string properties, and the expiry lengths of
/// the access and refresh tokens are both plain ints.
/// </summary>
public sealed record RefreshTokenResponseV1(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("refresh_expires_in")] int RefreshExpiresIn,
    [property: JsonPropertyName("device_id")] string DeviceId);
