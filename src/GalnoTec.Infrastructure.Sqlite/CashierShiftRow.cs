/*
 * Carries one cashier shift as an immutable positional record with value equality: identifiers,
 * open and close times, money totals, counts and status text.
 */
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Only CashboxId, ClosedAt and ActualCash may be null; every other amount is a non-nullable
/// decimal.
/// </summary>
public sealed record CashierShiftRow(string Id, string CashierId, string DeviceId, int? CashboxId,
    DateTimeOffset OpenedAt, DateTimeOffset? ClosedAt, decimal OpeningBalance,
    decimal CashSales, decimal CardSales, decimal MixedSales, decimal Refunds,
    decimal Deposits, decimal Withdrawals, decimal ExpectedCash, decimal? ActualCash,
    decimal Discrepancy, int ReceiptCount, int ReturnCount, string Status,
    string SyncStatus, string ReportId);
