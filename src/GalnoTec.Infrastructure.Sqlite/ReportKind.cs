/*
 * Enumerates report types: documents, shift X/Z, stock, profit, revision, fiscal and sync reports.
 */
namespace GalnoTec.Infrastructure.Sqlite;

public enum ReportKind
{
    ReceivingInvoice,
    SalesInvoice,
    TransferAct,
    RevisionAct,
    PosReceipt,
    ShiftX,
    ShiftZ,
    StockBalances,
    StockMovements,
    SalesProfit,
    RevisionDifferences,
    FiscalReconciliation,
    SyncErrors
}
