using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// Keys are snake_case, like the token responses. DeviceId and ClientName may be null.
/// </summary>
public sealed record LoginRequestV1(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("device_id")] string? DeviceId,
    [property: JsonPropertyName("client_name")] string? ClientName);
