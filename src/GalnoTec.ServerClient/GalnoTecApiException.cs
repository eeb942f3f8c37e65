using System.Net;

namespace GalnoTec.ServerClient;

/// <summary>
/// The server answered with a status the client cannot use; StatusCode keeps that status.
/// </summary>
public sealed class GalnoTecApiException : Exception
{
    public GalnoTecApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
