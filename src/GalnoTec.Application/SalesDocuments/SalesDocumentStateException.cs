/*
 * A distinct InvalidOperationException subtype carrying the caller's message; handlers catching
 * InvalidOperationException also catch it.
 */
namespace GalnoTec.Application.SalesDocuments;

public sealed class SalesDocumentStateException : InvalidOperationException
{
    public SalesDocumentStateException(string message) : base(message)
    {
    }
}
