using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Same snake_case keys as RefreshTokenResponseV1; access_token and token map to separate
/// properties, and the client takes token when access_token is blank.
/// </summary>
public sealed record LoginResponseV1(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("refresh_token")] string RefreshToken);
