/*
 * Talks the Core V2 sync protocol to the server: capability negotiation, paged bootstrap,
 * cursor-based pull and batched command push. Every public call builds a relative path and then
 * goes through SendAsync. SendAsync reads the access token from the store and sends it through
 * SendAuthorizedAsync under the retry policy. On a 401 it asks the auth client to refresh once and
 * repeats the call with the new token. Each request carries bearer auth plus device id, app
 * version and protocol "2" headers, and pull and push results are unwrapped from a data envelope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using GalnoTec.Contracts;
using GalnoTec.Sync;

namespace GalnoTec.ServerClient;

/// <summary>Typed client for the Core V2 sync protocol.</summary>
public sealed class GalnoTecCoreSyncV2Client : ICoreSyncV2Transport
{
    private readonly HttpClient _httpClient;
    private readonly IAccessTokenStore _tokenStore;
    private readonly string _deviceId;
    private readonly GalnoTecAuthClient? _authClient;
    private readonly RetryPolicy _retryPolicy;
    private readonly string _appVersion;

    public GalnoTecCoreSyncV2Client(
        HttpClient httpClient,
        IAccessTokenStore tokenStore,
        string deviceId,
        RetryPolicy? retryPolicy = null,
        GalnoTecAuthClient? authClient = null,
        string? appVersion = null)
    {
        _httpClient = httpClient;
        _tokenStore = tokenStore;
        _deviceId = deviceId;
        _authClient = authClient;
        _retryPolicy = retryPolicy ?? RetryPolicy.Default;
        // The version is resolved once here, so every request sends the same app-version header.
        _appVersion = NormalizeVersion(appVersion);
    }

    public Task<CoreSyncV2Capabilities> NegotiateAsync(CancellationToken cancellationToken = default) =>
        SendAsync<CoreSyncV2Capabilities>(HttpMethod.Get, BuildQuery("sync/core-v2/capabilities", ("deviceId", _deviceId)), null, cancellationToken);

    /// <summary>
    /// The limit is clamped to 1..200 before sending, so 500 is sent as 200 and 0 as 1. A null
    /// cursor is dropped from the query.
    /// </summary>
    public Task<CoreSyncV2BootstrapPage> BootstrapAsync(string? cursor = null, int limit = 200, CancellationToken cancellationToken = default) =>
        SendAsync<CoreSyncV2BootstrapPage>(HttpMethod.Get,
            BuildQuery("sync/core-v2/bootstrap", ("deviceId", _deviceId), ("cursor", cursor), ("limit", Math.Clamp(limit, 1, 200).ToString(CultureInfo.InvariantCulture))),
            null, cancellationToken);

    /// <summary>
    /// Watermark is omitted when null, and bootstrap is sent only as "true", because BuildQuery
    /// drops null values.
    /// </summary>
    public async Task<CoreSyncV2PullResult> PullAsync(long cursor, long? watermark = null, int limit = 100, bool bootstrap = false, CancellationToken cancellationToken = default) =>
        (await SendAsync<CoreSyncV2DataResponse<CoreSyncV2PullResult>>(HttpMethod.Get,
            BuildQuery("sync/core-v2/pull",
                ("deviceId", _deviceId),
                ("cursor", cursor.ToString(CultureInfo.InvariantCulture)),
                ("watermark", watermark?.ToString(CultureInfo.InvariantCulture)),
                ("limit", Math.Clamp(limit, 1, 200).ToString(CultureInfo.InvariantCulture)),
                ("bootstrap", bootstrap ? "true" : null)),
            null, cancellationToken).ConfigureAwait(false)).Data;

    public async Task<CoreSyncV2PushResult> PushAsync(IReadOnlyList<CoreSyncV2Command> commands, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commands);
        // Batches must hold 1 to 100 commands, and each command needs a non-blank idempotency key.
        // An empty list or 101 commands throws before any request is made.
        if (commands.Count is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(commands), "Core V2 accepts 1..100 commands.");
        }
        if (commands.Any(command => string.IsNullOrWhiteSpace(command.IdempotencyKey)))
        {
            throw new ArgumentException("Every Core V2 command requires an idempotency key.", nameof(commands));
        }

        return (await SendAsync<CoreSyncV2DataResponse<CoreSyncV2PushResult>>(HttpMethod.Post, "sync/core-v2/push",
            new CoreSyncV2PushRequest(_deviceId, commands), cancellationToken).ConfigureAwait(false)).Data;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var accessToken = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Authentication is required before Core V2 sync.");
        }

        using var response = await SendAuthorizedAsync(accessToken, method, path, body, cancellationToken).ConfigureAwait(false);
        // Only one refresh-and-retry is attempted: if the retried call also returns 401, that
        // response goes to ResponseReader as it is. Without an auth client, the 401 is read like
        // any other response.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _authClient is not null)
        {
            // The first response is released before the refresh round trips. The using declaration
            // disposing it again later is harmless.
            response.Dispose();
            await _authClient.RefreshAsync(_deviceId, cancellationToken).ConfigureAwait(false);
            accessToken = await _tokenStore.GetAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("Token refresh did not return an access token.");
            }
            using var retryResponse = await SendAuthorizedAsync(accessToken, method, path, body, cancellationToken).ConfigureAwait(false);
            return await ResponseReader.ReadAsync<T>(retryResponse, cancellationToken).ConfigureAwait(false);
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
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // TryAddWithoutValidation skips header value format checks, so the values are added
            // exactly as given.
            request.Headers.TryAddWithoutValidation("X-GalnoTec-Device-Id", _deviceId);
            request.Headers.TryAddWithoutValidation("X-GalnoTec-App-Version", _appVersion);
            request.Headers.TryAddWithoutValidation("X-GalnoTec-Sync-Protocol", "2");
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: SyncJson.CreateOptions());
            }
            return request;
        }, _httpClient, cancellationToken);
    }

    /// <summary>
    /// Only non-blank values are kept, and names and values are escaped: ("deviceId","a b") and
    /// ("cursor",null) give "path?deviceId=a%20b".
    /// </summary>
    private static string BuildQuery(string path, params (string Name, string? Value)[] values)
    {
        var query = values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Name)}={Uri.EscapeDataString(pair.Value!)}");
        return $"{path}?{string.Join("&", query)}";
    }

    private static string NormalizeVersion(string? value)
    {
        var normalized = value?.Trim();
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }
        // Without a usable argument, the assembly informational version is used, cut at '+', so
        // "1.2.3+abc" becomes "1.2.3". If the attribute is absent, the result is "0.0.0".
        return typeof(GalnoTecCoreSyncV2Client).Assembly
                   .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
               ?? "0.0.0";
    }
}
