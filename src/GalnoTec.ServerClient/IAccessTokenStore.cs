/*
 * Declares async storage for an access token. The device-session variant adds a refresh token and
 * a call that sets both tokens together.
 */
namespace GalnoTec.ServerClient;

public interface IAccessTokenStore
{
    ValueTask<string?> GetAsync(CancellationToken cancellationToken = default);
    ValueTask SetAsync(string? token, CancellationToken cancellationToken = default);
}

public interface IDeviceSessionTokenStore : IAccessTokenStore
{
    ValueTask<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the access and refresh tokens in one call, so both are stored together.
    /// </summary>
    ValueTask SetSessionAsync(
        string? accessToken,
        string? refreshToken,
        CancellationToken cancellationToken = default);
}
