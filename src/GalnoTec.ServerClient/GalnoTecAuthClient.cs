/*
 * Signs in against the server's auth endpoints, keeps the resulting tokens in the injected token
 * store, and renews or clears them. LoginAsync posts the credentials and saves the access token,
 * plus the refresh token when the store is an IDeviceSessionTokenStore. RefreshAsync reads that
 * refresh token back and replaces both tokens. LogoutLocalAsync wipes them, so refresh works only
 * after a login through a device-session store has saved a refresh token.
 */
using System.Net.Http.Json;
using GalnoTec.Contracts;

namespace GalnoTec.ServerClient;

public sealed class GalnoTecAuthClient
{
    private readonly HttpClient _httpClient;
    private readonly IAccessTokenStore _tokenStore;
    private readonly RetryPolicy _retryPolicy;

    public GalnoTecAuthClient(HttpClient httpClient, IAccessTokenStore tokenStore, RetryPolicy? retryPolicy = null)
    {
        _httpClient = httpClient;
        _tokenStore = tokenStore;
        // A null policy falls back to the shared RetryPolicy.Default.
        _retryPolicy = retryPolicy ?? RetryPolicy.Default;
    }

    public async Task<LoginResponseV1> LoginAsync(string email, string password, string? deviceId = null, string? clientName = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        // The request is passed as a factory rather than an instance because an HttpRequestMessage
        // cannot be sent twice, so each attempt needs a new message.
        using var response = await _retryPolicy.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "auth/login")
            {
                Content = JsonContent.Create(new LoginRequestV1(email, password, deviceId, clientName), options: SyncJson.CreateOptions()),
            },
            _httpClient,
            cancellationToken).ConfigureAwait(false);

        var result = await ResponseReader.ReadAsync<LoginResponseV1>(response, cancellationToken).ConfigureAwait(false);
        // Either response field is accepted: a blank AccessToken with Token "abc" yields "abc". If
        // both are blank, the login is rejected below.
        var accessToken = string.IsNullOrWhiteSpace(result.AccessToken) ? result.Token : result.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new GalnoTecApiException(response.StatusCode, "Login response did not contain an access token.");
        }

        // Device-session stores also keep the refresh token that RefreshAsync depends on. A plain
        // store keeps only the access token, so RefreshAsync on it throws.
        if (_tokenStore is IDeviceSessionTokenStore deviceStore)
        {
            await deviceStore.SetSessionAsync(accessToken, result.RefreshToken, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _tokenStore.SetAsync(accessToken, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    public async Task<RefreshTokenResponseV1> RefreshAsync(string? deviceId, CancellationToken cancellationToken = default)
    {
        if (_tokenStore is not IDeviceSessionTokenStore deviceStore)
        {
            throw new InvalidOperationException("The configured token store does not support refresh tokens.");
        }

        var refreshToken = await deviceStore.GetRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new InvalidOperationException("No refresh token is available.");
        }

        // A one-attempt, zero-delay policy is used instead of the injected one, so the refresh
        // request is sent exactly once.
        using var response = await new RetryPolicy(maxAttempts: 1, baseDelay: TimeSpan.Zero, maxDelay: TimeSpan.Zero).SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "auth/refresh")
            {
                Content = JsonContent.Create(new RefreshTokenRequestV1(refreshToken, deviceId), options: SyncJson.CreateOptions()),
            },
            _httpClient,
            cancellationToken).ConfigureAwait(false);

        var result = await ResponseReader.ReadAsync<RefreshTokenResponseV1>(response, cancellationToken).ConfigureAwait(false);
        var accessToken = string.IsNullOrWhiteSpace(result.AccessToken) ? result.Token : result.AccessToken;
        await deviceStore.SetSessionAsync(accessToken, result.RefreshToken, cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task LogoutLocalAsync(CancellationToken cancellationToken = default)
    {
        if (_tokenStore is IDeviceSessionTokenStore deviceStore)
        {
            // Clears both tokens in the store only; no logout request is sent to the server.
            await deviceStore.SetSessionAsync(null, null, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _tokenStore.SetAsync(null, cancellationToken).ConfigureAwait(false);
        }
    }
}
