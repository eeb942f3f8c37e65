/*
 * Immutable records holding an operation's outcome with its identifiers, sign, receipt link and
 * message, and a product code with two names and a marking flag.
 */
namespace GalnoTec.Hardware.Abstractions;

/// <summary>
/// Callers that omit the last two arguments get null PostingParts and ControlledRetryAllowed false.
/// </summary>
public sealed record FiscalDispatch(
    OperationOutcome Outcome,
    string OperationId,
    string ExternalId,
    string FiscalSign,
    string ReceiptUrl,
    string Message,
    IReadOnlyList<FiscalPostingPart>? PostingParts = null,
    bool ControlledRetryAllowed = false);

public sealed record NktProduct(
    string Code,
    string NameRu,
    string NameKk,
    bool MarkingRequired);
