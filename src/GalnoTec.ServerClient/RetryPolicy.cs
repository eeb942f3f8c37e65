using System.Net;

namespace GalnoTec.ServerClient;

/// <summary>
/// Sends a request again after a transient failure: a network error, a timeout, 408, 429 or any
/// 5xx. The wait doubles from baseDelay with each attempt and never exceeds maxDelay. The last
/// response is returned as it is, so the caller still sees a failing status.
/// </summary>
public sealed class RetryPolicy
{
    public static RetryPolicy Default { get; } = new(maxAttempts: 3, baseDelay: TimeSpan.FromMilliseconds(500), maxDelay: TimeSpan.FromSeconds(5));

    private readonly int _maxAttempts;
    private readonly TimeSpan _baseDelay;
    private readonly TimeSpan _maxDelay;

    public RetryPolicy(int maxAttempts, TimeSpan baseDelay, TimeSpan maxDelay)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        _maxAttempts = maxAttempts;
        _baseDelay = baseDelay;
        _maxDelay = maxDelay;
    }

    /// <summary>
    /// The factory is called once per attempt, because a request message can be sent only once.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestFactory, HttpClient httpClient, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var request = requestFactory();
            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (attempt >= _maxAttempts || !IsTransient(response.StatusCode))
                {
                    return response;
                }

                response.Dispose();
            }
            catch (HttpRequestException) when (attempt < _maxAttempts)
            {
            }
            catch (TaskCanceledException) when (attempt < _maxAttempts && !cancellationToken.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as a cancellation of the request.
            }

            await Task.Delay(DelayBefore(attempt + 1), cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    private TimeSpan DelayBefore(int attempt)
    {
        var delay = _baseDelay * Math.Pow(2, attempt - 2);
        return delay > _maxDelay ? _maxDelay : delay;
    }
}
