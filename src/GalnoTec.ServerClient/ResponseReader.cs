/*
 * Turns an HTTP response into the deserialized value or a GalnoTecApiException, so callers catch
 * one exception type for failing statuses and for null bodies.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GalnoTec.Contracts;

namespace GalnoTec.ServerClient;

internal static class ResponseReader
{
    /// <summary>
    /// A non-success status throws GalnoTecApiException with the server's "error" or "message"
    /// text, else the raw body, else the status line. A success body is read with SyncJson options.
    /// </summary>
    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new GalnoTecApiException(response.StatusCode, ErrorText(body) ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        var result = await response.Content.ReadFromJsonAsync<T>(SyncJson.CreateOptions(), cancellationToken).ConfigureAwait(false);
        // A JSON body of literal null gives null for reference types and is turned into an
        // exception here.
        return result ?? throw new GalnoTecApiException(response.StatusCode, "Server returned an empty response.");
    }

    private static string? ErrorText(string body)
    {
        // For a blank body, the caller falls back to a status line such as "HTTP 502 Bad Gateway".
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // "error" is checked first, so {"error":"x","message":"y"} gives "x". Non-string
            // values are skipped.
            foreach (var name in new[] { "error", "message" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        // This is reached for non-JSON bodies and for JSON without a string error or message, such
        // as an array, which becomes the whole message.
        return body.Trim();
    }
}
