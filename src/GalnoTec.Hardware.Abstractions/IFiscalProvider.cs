/*
 * Declares local fiscal submission of sales and returns, each keyed by an operation id that the
 * caller supplies.
 */
namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Local fiscal integration.
/// </summary>
public interface IFiscalProvider
{
    Task<FiscalDispatch> SubmitSaleAsync(string operationId, string payloadJson, CancellationToken cancellationToken);

    Task<FiscalDispatch> SubmitReturnAsync(string operationId, string payloadJson, CancellationToken cancellationToken);

    /// <summary>
    /// Looks up a dispatch by the same operation id that was used at submission.
    /// </summary>
    Task<FiscalDispatch> GetStatusAsync(string operationId, CancellationToken cancellationToken);
}
