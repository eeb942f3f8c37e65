using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GalnoTec.Hardware.Abstractions;

namespace GalnoTec.Hardware.Windows;

/// <summary>
/// A card terminal with a local JSON API: POST purchase, POST refund, GET operations/{id} and GET
/// health. Every operation answers with its status: approved, declined, failed or pending.
/// </summary>
public sealed class HttpPaymentTerminal : IPaymentTerminal
{
    private readonly HttpClient httpClient;

    /// <summary>
    /// A blank token sends no Authorization header.
    /// </summary>
    public HttpPaymentTerminal(string baseUrl, string? token, int timeoutSeconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // The base URL ends in exactly one slash, so "purchase", "refund" and "health" are
        // appended to it instead of replacing its last path segment. A timeout of zero or less
        // falls back to 90 seconds.
        httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 90)
        };
        if (!string.IsNullOrWhiteSpace(token))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    public Task<PaymentAttempt> PurchaseAsync(decimal amount, string currency, string operationId, CancellationToken cancellationToken = default, string paymentMethod = "card") =>
        SendAsync(operationId, () => httpClient.PostAsJsonAsync("purchase", new TerminalRequest(operationId, amount, currency, paymentMethod, null), cancellationToken));

    public Task<PaymentAttempt> RefundAsync(decimal amount, string currency, string? originalExternalId, string operationId, CancellationToken cancellationToken = default) =>
        SendAsync(operationId, () => httpClient.PostAsJsonAsync("refund", new TerminalRequest(operationId, amount, currency, null, originalExternalId), cancellationToken));

    public Task<PaymentAttempt> GetStatusAsync(string operationId, CancellationToken cancellationToken = default) =>
        SendAsync(operationId, () => httpClient.GetAsync("operations/" + Uri.EscapeDataString(operationId), cancellationToken));

    public async Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await httpClient.GetAsync("health", cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new DeviceHealth(true, "Ready")
                : new DeviceHealth(false, "Unavailable", $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new DeviceHealth(false, "Unreachable", exception.Message);
        }
    }

    /// <summary>
    /// Only an answer settles the outcome. No answer in time, a broken connection or a server error
    /// leaves it Unknown with the operation id kept, because the card may have been charged; a
    /// request the terminal refused (4xx) did nothing and is Failed.
    /// </summary>
    private static async Task<PaymentAttempt> SendAsync(string operationId, Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            using var response = await send().ConfigureAwait(false);
            var answer = await ReadAnswerAsync(response).ConfigureAwait(false);
            // Tested before the success check: after a 5xx the terminal may still have acted, so
            // the outcome stays Unknown.
            if ((int)response.StatusCode >= 500)
            {
                return new PaymentAttempt(OperationOutcome.Unknown, operationId, null, null, answer?.Message ?? $"HTTP {(int)response.StatusCode}");
            }

            // A 2xx without a JSON body is Failed too, since there is no status to read.
            if (!response.IsSuccessStatusCode || answer is null)
            {
                var reason = response.StatusCode == HttpStatusCode.NotFound ? "operation_not_found" : $"HTTP {(int)response.StatusCode}";
                return new PaymentAttempt(OperationOutcome.Failed, operationId, null, answer?.VendorCode, answer?.Message ?? reason);
            }

            // Status is matched case-insensitively. A missing or unlisted value such as pending
            // stays Unknown.
            var outcome = answer.Status?.ToLowerInvariant() switch
            {
                "approved" => OperationOutcome.Succeeded,
                "declined" => OperationOutcome.Declined,
                "failed" => OperationOutcome.Failed,
                _ => OperationOutcome.Unknown
            };
            return new PaymentAttempt(outcome, operationId, answer.ExternalId, answer.VendorCode, answer.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new PaymentAttempt(OperationOutcome.Unknown, operationId, null, null, exception.Message);
        }
    }

    private static async Task<TerminalAnswer?> ReadAnswerAsync(HttpResponseMessage response)
    {
        // MediaType excludes parameters such as charset, but the comparison is case-sensitive. Any
        // other or missing type yields null.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<TerminalAnswer>().ConfigureAwait(false);
    }

    private sealed record TerminalRequest(string OperationId, decimal Amount, string Currency, string? PaymentMethod, string? OriginalExternalId);

    private sealed record TerminalAnswer(string? OperationId, string? Status, string? ExternalId, string? VendorCode, string? Message);
}
