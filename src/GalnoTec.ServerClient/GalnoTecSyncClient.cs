/*
 * Implements the sync transport over the server's sync endpoints: bootstrap, push, pull and
 * device-health reporting. Requests go through SendAsync, which takes the access token from the
 * store and sends it under the retry policy via SendAuthorizedAsync. After a 401 it refreshes once
 * through the auth client and resends, but only when both an auth client and a device id were
 * supplied. Headers carry the app version, the configured protocol version and, when set, the
 * device id.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using GalnoTec.Contracts;
using GalnoTec.Sync;

namespace GalnoTec.ServerClient;

public sealed class GalnoTecSyncClient : ISyncTransport
{
    private readonly HttpClient _httpClient;
    private readonly IAccessTokenStore _tokenStore;
    private readonly GalnoTecAuthClient? _authClient;
    private readonly string? _deviceId;
    private readonly RetryPolicy _retryPolicy;
    private readonly string _appVersion;
    private readonly string _syncProtocolVersion;

    public GalnoTecSyncClient(HttpClient httpClient, IAccessTokenStore tokenStore, RetryPolicy? retryPolicy = null, GalnoTecAuthClient? authClient = null, string? deviceId = null, int syncProtocolVersion = 1)
    {
        _httpClient = httpClient;
        _tokenStore = tokenStore;
        _authClient = authClient;
        _deviceId = deviceId;
        _retryPolicy = retryPolicy ?? RetryPolicy.Default;
        // The app version comes only from the assembly informational version cut at '+', falling
        // back to "0.0.0".
        _appVersion = typeof(GalnoTecSyncClient).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
        // Only protocol versions 1 and 2 are accepted; anything else throws here. The accepted
        // value is sent as the protocol header on every request.
        if (syncProtocolVersion is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(syncProtocolVersion));
        }

        _syncProtocolVersion = syncProtocolVersion.ToString(CultureInfo.InvariantCulture);
    }

    public Task<SyncBootstrapResponseV1> BootstrapAsync(string? cursor = null, string? include = null, int limit = 500, CancellationToken cancellationToken = default)
    {
        // Null or blank include, cursor and device id values are left out of the query. The limit
        // is clamped to 1..500, so 1000 becomes 500.
        var path = BuildQuery(
            "sync/bootstrap",
            ("include", include),
            ("cursor", cursor),
            ("deviceId", _deviceId),
            ("limit", Math.Clamp(limit, 1, 500).ToString(CultureInfo.InvariantCulture)));

        return SendAsync<SyncBootstrapResponseV1>(HttpMethod.Get, path, null, cancellationToken);
    }

    public Task<SyncPushResponseV1> PushAsync(SyncPushRequestV1 request, CancellationToken cancellationToken = default)
    {
        return SendAsync<SyncPushResponseV1>(HttpMethod.Post, "sync", request, cancellationToken);
    }

    /// <summary>
    /// The device id in the query comes from the deviceId argument, while the header still uses the
    /// one given to the constructor.
    /// </summary>
    public Task<SyncPullResponseV1> PullAsync(DateTimeOffset? since, string? cursor, string? deviceId, int limit = 500, CancellationToken cancellationToken = default)
    {
        // The since value is converted to UTC and written in round-trip "O" format, so an offset
        // of +02:00 is shifted to +00:00 before sending.
        var path = BuildQuery(
            "sync/pull",
            ("since", since?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
            ("cursor", cursor),
            ("deviceId", deviceId),
            ("limit", Math.Clamp(limit, 1, 500).ToString(CultureInfo.InvariantCulture)));

        return SendAsync<SyncPullResponseV1>(HttpMethod.Get, path, null, cancellationToken);
    }

    /// <summary>
    /// Posts any report object as JSON and checks only the status code. A non-success status,
    /// including a 401 that cannot be refreshed, makes EnsureSuccessStatusCode throw; the response
    /// body is not read.
    /// </summary>
    public async Task ReportDeviceHealthAsync(object report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        var token = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Authentication is required before reporting device health.");
        }

        using var response = await SendAuthorizedAsync(token, HttpMethod.Post, "sync/device-health", report, cancellationToken).ConfigureAwait(false);
        // This uses the same single refresh-and-resend as SendAsync. The resent request's status
        // is checked once and is not refreshed again.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _authClient is not null && !string.IsNullOrWhiteSpace(_deviceId))
        {
            response.Dispose();
            await _authClient.RefreshAsync(_deviceId, cancellationToken).ConfigureAwait(false);
            token = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("Token refresh did not return an access token.");
            }
            using var refreshedResponse = await SendAuthorizedAsync(token, HttpMethod.Post, "sync/device-health", report, cancellationToken).ConfigureAwait(false);
            refreshedResponse.EnsureSuccessStatusCode();
            return;
        }

        using (response)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var token = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Authentication is required before sync.");
        }

        using var response = await SendAuthorizedAsync(token, method, path, body, cancellationToken).ConfigureAwait(false);
        // Refresh needs a device id because RefreshAsync sends it. Without one, or without an auth
        // client, the 401 response is passed to ResponseReader unchanged.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _authClient is not null && !string.IsNullOrWhiteSpace(_deviceId))
        {
            response.Dispose();
            await _authClient.RefreshAsync(_deviceId, cancellationToken).ConfigureAwait(false);
            token = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("Token refresh did not return an access token.");
            }
            using var refreshedResponse = await SendAuthorizedAsync(token, method, path, body, cancellationToken).ConfigureAwait(false);
            return await ResponseReader.ReadAsync<T>(refreshedResponse, cancellationToken).ConfigureAwait(false);
        }

        using (response)
        {
            return await ResponseReader.ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
        }
    }

    private Task<HttpResponseMessage> SendAuthorizedAsync(string token, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        return _retryPolicy.SendAsync(() =>
        {
            var request = new HttpRequestMessage(method, path);
            // The token is captured by the factory, so every retry attempt of this call reuses it.
            // A new token is picked up only by calling this method again after a refresh.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("X-GalnoTec-App-Version", _appVersion);
            request.Headers.TryAddWithoutValidation("X-GalnoTec-Sync-Protocol", _syncProtocolVersion);
            if (!string.IsNullOrWhiteSpace(_deviceId))
            {
                request.Headers.TryAddWithoutValidation("X-GalnoTec-Device-Id", _deviceId);
            }
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: SyncJson.CreateOptions());
            }
            return request;
        }, _httpClient, cancellationToken);
    }

    private static string BuildQuery(string path, params (string Name, string? Value)[] values)
    {
        var query = values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Name)}={Uri.EscapeDataString(pair.Value!)}");
        var queryString = string.Join("&", query);
        // When every value is blank, the bare path is returned without a trailing "?".
        return queryString.Length == 0 ? path : $"{path}?{queryString}";
    }
}
