/*
 * Holds one cashier sale as a flat row: receipt, shift, cashier and device references,
 * payment-type amounts, and three status strings.
 */
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Positional record, so two rows compare equal only when every field matches.
/// </summary>
public sealed record CashierSaleRow(
    string Id,
    string ReceiptNumber,
    string ShiftId,
    string CashierId,
    string DeviceId,
    DateTimeOffset CreatedAt,
    int PositionCount,
    decimal CashAmount,
    decimal CardAmount,
    decimal MixedAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    string FiscalStatus,
    string Status,
    string SyncStatus);
