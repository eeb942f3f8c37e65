/*
 * Keeps the access and refresh tokens in two fields of process memory. Volatile reads and writes
 * make a token set on one thread visible to readers on others. Every call completes synchronously
 * and ignores the cancellation token.
 */
using System.Threading;

namespace GalnoTec.ServerClient;

public sealed class InMemoryAccessTokenStore : IDeviceSessionTokenStore
{
    private string? _token;
    private string? _refreshToken;

    public ValueTask<string?> GetAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Volatile.Read(ref _token));

    /// <summary>
    /// Replaces only the access token; the refresh token keeps its value.
    /// </summary>
    public ValueTask SetAsync(string? token, CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _token, token);
        return ValueTask.CompletedTask;
    }

    public ValueTask<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Volatile.Read(ref _refreshToken));

    public ValueTask SetSessionAsync(string? accessToken, string? refreshToken, CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _token, accessToken);
        Volatile.Write(ref _refreshToken, refreshToken);
        return ValueTask.CompletedTask;
    }
}
