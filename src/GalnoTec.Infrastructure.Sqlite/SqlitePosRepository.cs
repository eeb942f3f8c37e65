/*
 * Declares immutable records that only hold data: the result of closing a shift, and a receipt
 * snapshot that carries its own list of item lines.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed record ShiftCloseResult(
    CashierShiftRow Shift,
    CashierShiftReportRecord Report,
    bool ClosedOffline);

/// <summary>
/// ExternalId, ProviderReceiptId and FiscalSign may be null.
/// </summary>
public sealed record FiscalReceiptPrintSnapshot(
    string SaleId,
    string ReceiptNumber,
    DateTimeOffset CreatedAt,
    string CashierId,
    string PaymentMethod,
    decimal TotalAmount,
    string? ExternalId,
    string? ProviderReceiptId,
    string? FiscalSign,
    IReadOnlyList<FiscalReceiptPrintLine> Lines);

/// <summary>
/// LineAmount is stored as given and is not computed from Quantity, Price and DiscountAmount.
/// </summary>
public sealed record FiscalReceiptPrintLine(
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal DiscountAmount,
    decimal LineAmount);
