/*
 * Defines two immutable records for cashier shifts: one holds a shift's money totals and counters,
 * and the other wraps such a snapshot with report metadata such as its type, hash and status, plus
 * print and sync fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalnoTec.Application;
using GalnoTec.Contracts;
using GalnoTec.Domain;
using GalnoTec.Sync;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// ClosedAt and ActualCash are nullable, so a snapshot can describe a shift that has no close time
/// or counted cash.
/// </summary>
public sealed record CashierShiftSnapshot(
    string ShiftId,
    string OrganizationId,
    string LocationId,
    string DeviceId,
    int? CashboxId,
    string CashierId,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningBalance,
    decimal CashSales,
    decimal CardSales,
    decimal MixedSales,
    decimal GrossSales,
    decimal Refunds,
    decimal Discounts,
    decimal Deposits,
    decimal Withdrawals,
    decimal ExpectedCash,
    decimal? ActualCash,
    decimal Discrepancy,
    int ReceiptCount,
    int ReturnCount,
    int PendingOperations,
    int UncertainFiscalReceipts);

/// <summary>
/// Record equality compares every field, including the nested Snapshot by value.
/// </summary>
public sealed record CashierShiftReportRecord(
    string Id,
    string ShiftId,
    string ReportType,
    string ReportHash,
    string Status,
    DateTimeOffset GeneratedAt,
    CashierShiftSnapshot Snapshot,
    string PrintStatus,
    int PrintCount,
    string SyncStatus);
