/*
 * Builds an HttpClient whose base address is the server URL normalised to end in "/api/", so the
 * clients' relative request paths resolve under that root.
 */
namespace GalnoTec.ServerClient;

public static class GalnoTecHttpClientFactory
{
    public static HttpClient Create(Uri serverBaseUri, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(serverBaseUri);
        if (!serverBaseUri.IsAbsoluteUri)
        {
            throw new ArgumentException("GalnoTec server URL must be absolute.", nameof(serverBaseUri));
        }

        var builder = new UriBuilder(serverBaseUri);
        var path = builder.Path.TrimEnd('/');
        if (!path.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            path += "/api";
        }

        // The trailing slash keeps the last segment when relative paths resolve. Path "/base/"
        // becomes "/base/api/", and "/API" stays "/API/"; query and fragment are dropped.
        builder.Path = path + "/";
        builder.Query = "";
        builder.Fragment = "";

        return handler is null
            ? new HttpClient { BaseAddress = builder.Uri }
            : new HttpClient(handler) { BaseAddress = builder.Uri };
    }
}
