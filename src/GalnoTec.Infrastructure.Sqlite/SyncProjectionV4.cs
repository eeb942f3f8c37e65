/*
 * Adds sync-side tables around sales documents: per-document metadata, a status-change history and
 * per-line warehouse metadata, each cascading from its parent. It also adds a sync-state table
 * with one row per table and entity, and POS shifts.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class SyncProjectionV4
{
    /// <summary>
    /// The history index on (document_id, changed_at) serves one document's changes in time order.
    /// document_sync_state's (state, updated_at) index supports scanning rows by state.
    /// ux_pos_shift_open permits at most one shift per device and cashier whose status is exactly
    /// 'OPEN'. The comparison is case-sensitive, so a status stored as 'open' is not covered and
    /// would allow a second open row. Closed shifts are excluded from the index, so any number of
    /// them can coexist.
    /// </summary>
    public const string CreateSql = """
        CREATE TABLE IF NOT EXISTS sales_document_sync_meta (
            document_id TEXT PRIMARY KEY,
            organization_id TEXT NOT NULL,
            user_id TEXT NOT NULL,
            payment_status TEXT NOT NULL,
            currency TEXT NOT NULL,
            exchange_rate TEXT NOT NULL,
            comment TEXT,
            posted_by TEXT,
            posted_at TEXT,
            FOREIGN KEY (document_id) REFERENCES sales_document(id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS sales_document_status_history (
            id TEXT PRIMARY KEY,
            document_id TEXT NOT NULL,
            organization_id TEXT NOT NULL,
            from_status TEXT,
            to_status TEXT NOT NULL,
            changed_by TEXT NOT NULL,
            changed_at TEXT NOT NULL,
            comment TEXT,
            FOREIGN KEY (document_id) REFERENCES sales_document(id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS sales_document_line_sync_meta (
            line_id TEXT PRIMARY KEY,
            warehouse_id TEXT NOT NULL,
            base_quantity TEXT NOT NULL,
            warehouse_impact_required INTEGER NOT NULL,
            FOREIGN KEY (line_id) REFERENCES sales_document_line(id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS ix_sales_document_status_history_document
            ON sales_document_status_history(document_id, changed_at);

        CREATE TABLE IF NOT EXISTS document_sync_state (
            table_name TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            state TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            PRIMARY KEY(table_name, entity_id)
        );
        CREATE INDEX IF NOT EXISTS ix_document_sync_state_state
            ON document_sync_state(state, updated_at);

        CREATE TABLE IF NOT EXISTS pos_shift (
            id TEXT PRIMARY KEY,
            organization_id TEXT NOT NULL,
            device_id TEXT NOT NULL,
            cashier_id TEXT NOT NULL,
            location_id TEXT,
            status TEXT NOT NULL,
            opening_balance TEXT NOT NULL,
            closing_balance TEXT,
            opened_at TEXT NOT NULL,
            closed_at TEXT,
            updated_at TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_shift_open
            ON pos_shift(device_id,cashier_id)
            WHERE status='OPEN';
        """;
}
