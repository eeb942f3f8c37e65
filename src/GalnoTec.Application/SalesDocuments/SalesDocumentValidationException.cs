/*
 * A distinct InvalidOperationException subtype, so callers can catch validation failures apart
 * from other invalid operations.
 */
namespace GalnoTec.Application.SalesDocuments;

public sealed class SalesDocumentValidationException : InvalidOperationException
{
    public SalesDocumentValidationException(string message) : base(message)
    {
    }
}
