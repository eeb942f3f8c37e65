/*
 * Holds the base SQLite schema for the local store as one multi-statement script and a version
 * number. The script covers sync bookkeeping (per-scope cursor state, an outbox of pending
 * operations, an inbox of received revisions, conflicts and an entity cache) and tables for
 * products, sale drafts, receipts, revisions, stock, sales documents, POS sales with payments and
 * fiscal obligations, and transfers. Every statement is guarded by IF NOT EXISTS, so a rerun skips
 * objects that already exist but never alters an existing table. Columns added by the ALTER-based
 * schema classes, such as marking_required, are absent from these definitions.
 */
namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Composite keys set how many rows can exist: one sale_draft_line per product in a draft, one
/// revision_line per product in a session, one warehouse_stock row per warehouse and product (its
/// id is also UNIQUE), and one sync_entity_cache row per table and entity. inbox_change.revision is
/// an INTEGER PRIMARY KEY, which SQLite makes the rowid, so a second row with the same revision
/// fails. Payment and transfer idempotency keys, fiscal operation_id, and the receipt, revision,
/// adjustment and transfer numbers are UNIQUE, so repeating a key raises a constraint error instead
/// of adding a row.
/// </summary>
public static class LocalDatabaseSchema
{
    /// <summary>
    /// Schema version number, 19. It is a separate literal, not derived from the scripts, so
    /// editing a script leaves it unchanged.
    /// </summary>
    public const int Version = 19;

    public const string CreateSql = """
        CREATE TABLE IF NOT EXISTS sync_state (
            scope TEXT PRIMARY KEY,
            last_cursor TEXT,
            last_synced_at TEXT,
            high_watermark_revision INTEGER,
            bootstrap_generation TEXT,
            server_schema_version INTEGER
        );

        CREATE TABLE IF NOT EXISTS outbox_operation (
            operation_id TEXT PRIMARY KEY,
            business_key TEXT,
            aggregate_key TEXT NOT NULL,
            table_name TEXT NOT NULL,
            action TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            dependency_ids_json TEXT NOT NULL,
            state TEXT NOT NULL,
            priority INTEGER NOT NULL DEFAULT 100,
            attempt_count INTEGER NOT NULL DEFAULT 0,
            next_attempt_at TEXT NOT NULL,
            last_http_status INTEGER,
            last_error_code TEXT,
            created_at TEXT NOT NULL,
            acked_at TEXT
        );

        CREATE UNIQUE INDEX IF NOT EXISTS ux_outbox_business_key
            ON outbox_operation (business_key)
            WHERE business_key IS NOT NULL;

        CREATE TABLE IF NOT EXISTS inbox_change (
            revision INTEGER PRIMARY KEY,
            table_name TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            action TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            received_at TEXT NOT NULL,
            applied_at TEXT
        );

        CREATE TABLE IF NOT EXISTS sync_conflict (
            conflict_id TEXT PRIMARY KEY,
            operation_id TEXT,
            entity_type TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            policy TEXT NOT NULL,
            base_json TEXT,
            local_json TEXT,
            server_json TEXT,
            error_code TEXT,
            state TEXT NOT NULL,
            created_at TEXT NOT NULL,
            resolved_at TEXT
        );

        CREATE INDEX IF NOT EXISTS ix_outbox_dispatch
            ON outbox_operation (state, next_attempt_at, priority, created_at);

        CREATE INDEX IF NOT EXISTS ix_conflict_state
            ON sync_conflict (state, created_at);

        CREATE TABLE IF NOT EXISTS sync_entity_cache (
            table_name TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            deleted INTEGER NOT NULL DEFAULT 0,
            updated_at TEXT NOT NULL,
            PRIMARY KEY (table_name, entity_id)
        );

        CREATE INDEX IF NOT EXISTS ix_sync_entity_cache_updated
            ON sync_entity_cache (table_name, updated_at);

        CREATE TABLE IF NOT EXISTS product (
            id TEXT PRIMARY KEY,
            article TEXT NOT NULL,
            name TEXT NOT NULL,
            barcode TEXT NOT NULL,
            unit TEXT NOT NULL,
            price_amount TEXT NOT NULL,
            currency TEXT NOT NULL,
            available_quantity TEXT NOT NULL,
            is_weighted INTEGER NOT NULL,
            nkt_code TEXT,
            updated_at TEXT NOT NULL
        );

        CREATE UNIQUE INDEX IF NOT EXISTS ux_product_barcode
            ON product (barcode)
            WHERE barcode <> '';

        CREATE INDEX IF NOT EXISTS ix_product_name
            ON product (name COLLATE NOCASE);

        CREATE TABLE IF NOT EXISTS sale_draft (
            id TEXT PRIMARY KEY,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS sale_draft_line (
            draft_id TEXT NOT NULL,
            product_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            quantity TEXT NOT NULL,
            discount_percent TEXT NOT NULL,
            PRIMARY KEY (draft_id, product_id),
            FOREIGN KEY (draft_id) REFERENCES sale_draft(id) ON DELETE CASCADE,
            FOREIGN KEY (product_id) REFERENCES product(id)
        );

        CREATE INDEX IF NOT EXISTS ix_sale_draft_line_order
            ON sale_draft_line (draft_id, line_number);

        CREATE TABLE IF NOT EXISTS receipt_document (
            id TEXT PRIMARY KEY,
            document_number TEXT NOT NULL,
            status TEXT NOT NULL,
            warehouse_id TEXT NOT NULL,
            supplier_id TEXT NOT NULL,
            user_id TEXT NOT NULL,
            total_purchase_amount TEXT NOT NULL,
            discount TEXT NOT NULL,
            final_amount TEXT NOT NULL,
            paid_amount TEXT NOT NULL,
            comment TEXT,
            version INTEGER NOT NULL,
            content_hash TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            posted_at TEXT,
            posted_by TEXT
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_receipt_document_number
            ON receipt_document (document_number);

        CREATE TABLE IF NOT EXISTS receipt_document_line (
            id TEXT PRIMARY KEY,
            document_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            product_id TEXT NOT NULL,
            product_name TEXT NOT NULL,
            sku TEXT,
            barcode TEXT,
            unit TEXT NOT NULL,
            quantity TEXT NOT NULL,
            purchase_price TEXT NOT NULL,
            purchase_amount TEXT NOT NULL,
            retail_price TEXT NOT NULL,
            wholesale_price TEXT,
            has_vat INTEGER NOT NULL,
            FOREIGN KEY (document_id) REFERENCES receipt_document(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_receipt_line_number
            ON receipt_document_line (document_id, line_number);

        CREATE TABLE IF NOT EXISTS revision_session (
            id TEXT PRIMARY KEY,
            revision_number TEXT NOT NULL,
            warehouse_id TEXT NOT NULL,
            status TEXT NOT NULL,
            created_by TEXT NOT NULL,
            notes TEXT,
            version INTEGER NOT NULL,
            content_hash TEXT NOT NULL,
            started_at TEXT NOT NULL,
            closed_at TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_revision_number
            ON revision_session (revision_number);

        CREATE TABLE IF NOT EXISTS revision_line (
            id TEXT PRIMARY KEY,
            session_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            product_id TEXT NOT NULL,
            product_name TEXT NOT NULL,
            unit TEXT NOT NULL,
            system_quantity TEXT NOT NULL,
            counted_quantity TEXT,
            difference TEXT NOT NULL,
            status TEXT NOT NULL,
            adjustment_id TEXT,
            counted_at TEXT,
            counted_by TEXT,
            FOREIGN KEY (session_id) REFERENCES revision_session(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_revision_line_product
            ON revision_line (session_id, product_id);

        CREATE TABLE IF NOT EXISTS warehouse_stock (
            id TEXT NOT NULL UNIQUE,
            warehouse_id TEXT NOT NULL,
            product_id TEXT NOT NULL,
            quantity TEXT NOT NULL,
            reserved_quantity TEXT NOT NULL,
            available_quantity TEXT NOT NULL,
            last_movement_at TEXT,
            updated_at TEXT NOT NULL,
            PRIMARY KEY (warehouse_id, product_id)
        );

        CREATE TABLE IF NOT EXISTS stock_movement (
            id TEXT PRIMARY KEY,
            product_id TEXT NOT NULL,
            warehouse_id TEXT NOT NULL,
            qty_delta TEXT NOT NULL,
            movement_type TEXT NOT NULL,
            status TEXT NOT NULL,
            source_doc_type TEXT NOT NULL,
            source_doc_id TEXT NOT NULL,
            source_line_id TEXT NOT NULL,
            reference_number TEXT,
            created_by TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_stock_movement_source_line
            ON stock_movement (source_doc_type, source_doc_id, source_line_id, warehouse_id);
        CREATE INDEX IF NOT EXISTS ix_stock_movement_stock
            ON stock_movement (warehouse_id, product_id, created_at);

        CREATE TABLE IF NOT EXISTS inventory_adjustment (
            id TEXT PRIMARY KEY,
            adjustment_number TEXT NOT NULL UNIQUE,
            warehouse_id TEXT NOT NULL,
            product_id TEXT NOT NULL,
            qty_before TEXT NOT NULL,
            qty_adjustment TEXT NOT NULL,
            qty_after TEXT NOT NULL,
            reason TEXT NOT NULL,
            reason_details TEXT,
            revision_session_id TEXT NOT NULL,
            revision_line_id TEXT NOT NULL,
            status TEXT NOT NULL,
            posted_at TEXT,
            posted_by TEXT,
            created_by TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (revision_session_id) REFERENCES revision_session(id)
        );

        CREATE TABLE IF NOT EXISTS sales_document (
            id TEXT PRIMARY KEY,
            document_number TEXT NOT NULL,
            document_date TEXT NOT NULL,
            document_type TEXT NOT NULL,
            status TEXT NOT NULL,
            warehouse_id TEXT,
            customer_id TEXT,
            total_amount TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS sales_document_line (
            id TEXT PRIMARY KEY,
            document_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            item_type TEXT NOT NULL,
            product_id TEXT,
            name TEXT NOT NULL,
            unit TEXT,
            quantity TEXT NOT NULL,
            price TEXT NOT NULL,
            line_amount TEXT NOT NULL,
            FOREIGN KEY (document_id) REFERENCES sales_document(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_sales_document_line_number
            ON sales_document_line (document_id, line_number);

        CREATE TABLE IF NOT EXISTS pos_sale (
            id TEXT PRIMARY KEY,
            receipt_number TEXT NOT NULL,
            status TEXT NOT NULL,
            warehouse_id TEXT NOT NULL,
            device_id TEXT NOT NULL,
            cashier_id TEXT NOT NULL,
            shift_id TEXT,
            customer_id TEXT,
            total_amount TEXT NOT NULL,
            paid_amount TEXT NOT NULL,
            payment_status TEXT NOT NULL,
            fiscal_status TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            completed_at TEXT,
            cancelled_at TEXT
        );

        CREATE TABLE IF NOT EXISTS pos_sale_line (
            id TEXT PRIMARY KEY,
            sale_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            product_id TEXT NOT NULL,
            name TEXT NOT NULL,
            unit TEXT,
            quantity TEXT NOT NULL,
            price TEXT NOT NULL,
            discount_amount TEXT NOT NULL,
            line_amount TEXT NOT NULL,
            FOREIGN KEY (sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_sale_line_number
            ON pos_sale_line (sale_id, line_number);

        CREATE TABLE IF NOT EXISTS pos_payment (
            id TEXT PRIMARY KEY,
            sale_id TEXT NOT NULL,
            payment_method TEXT NOT NULL,
            amount TEXT NOT NULL,
            status TEXT NOT NULL,
            external_id TEXT,
            idempotency_key TEXT NOT NULL UNIQUE,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS fiscal_obligation (
            id TEXT PRIMARY KEY,
            sale_id TEXT NOT NULL,
            operation_id TEXT NOT NULL UNIQUE,
            operation_type TEXT NOT NULL,
            status TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            external_id TEXT,
            provider_receipt_id TEXT,
            fiscal_sign TEXT,
            error_code TEXT,
            error_message TEXT,
            attempt_count INTEGER NOT NULL DEFAULT 0,
            next_attempt_at TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS inventory_transfer (
            id TEXT PRIMARY KEY,
            document_number TEXT NOT NULL UNIQUE,
            source_warehouse_id TEXT NOT NULL,
            target_warehouse_id TEXT NOT NULL,
            reason TEXT,
            status TEXT NOT NULL,
            idempotency_key TEXT NOT NULL UNIQUE,
            error_message TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            posted_at TEXT
        );

        CREATE TABLE IF NOT EXISTS inventory_transfer_line (
            id TEXT PRIMARY KEY,
            transfer_id TEXT NOT NULL,
            line_number INTEGER NOT NULL,
            product_id TEXT NOT NULL,
            product_name TEXT NOT NULL,
            article TEXT,
            unit TEXT NOT NULL,
            quantity TEXT NOT NULL,
            FOREIGN KEY (transfer_id) REFERENCES inventory_transfer(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_inventory_transfer_line_number
            ON inventory_transfer_line (transfer_id, line_number);
        CREATE INDEX IF NOT EXISTS ix_inventory_transfer_status
            ON inventory_transfer (status, updated_at);
        """;
}
