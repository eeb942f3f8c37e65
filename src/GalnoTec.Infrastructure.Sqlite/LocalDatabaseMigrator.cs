/*
 * Brings a local SQLite database file up to the schema this client supports. MigrateAsync opens a
 * connection from the injected factory and switches the file to write-ahead logging. It then runs,
 * inside one transaction, every numbered step whose number is above the highest version recorded
 * in __schema_migrations. Each step runs its DDL and data fixes, then inserts its own version row,
 * so a later call resumes after the last committed step. The pending steps commit together or not
 * at all, and the connection is disposed on every path after it has been opened.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed class LocalDatabaseMigrator
{
    /// <summary>
    /// The migrator never keeps a connection between calls. Each MigrateAsync opens its own
    /// connection from this factory and disposes it in its finally block.
    /// </summary>
    private LocalDatabaseConnectionFactory _factory;

    /// <summary>
    /// Only stores the factory; no database work happens until MigrateAsync is called.
    /// </summary>
    public LocalDatabaseMigrator(LocalDatabaseConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// The token is passed to every open, execute and commit call. If it fires part-way through,
    /// the exception leaves the method before CommitAsync, so none of the pending steps is kept.
    /// Only the WAL switch, which runs before the transaction, can already have taken effect.
    /// </summary>
    public async Task MigrateAsync(
        CancellationToken cancellationToken = default)
    {
        // OpenAsync is awaited before the try block. If opening fails, there is no connection to
        // dispose and the finally block is never entered.
        var connection = await _factory
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            await using (var wal = connection.CreateCommand())
            {
                wal.CommandText = "PRAGMA journal_mode = WAL;";
                await wal.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // One transaction spans the bookkeeping setup, the version read and every step. With
            // Microsoft.Data.Sqlite, a command on a connection that has a pending transaction must
            // have its Transaction property set to that transaction. That is why every command
            // below assigns it. The cast throws InvalidCastException if the provider returns any
            // other transaction type.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            // The bookkeeping table is created inside the transaction, so a brand-new file gets it
            // atomically with its first steps. IF NOT EXISTS makes this a no-op on every later
            // run. Because version is the primary key, each step number can be stored only once.
            await using (var setup = connection.CreateCommand())
            {
                setup.Transaction = transaction;
                setup.CommandText = """
CREATE TABLE IF NOT EXISTS __schema_migrations (
    version INTEGER PRIMARY KEY,
    applied_at TEXT NOT NULL
);
""";
                await setup.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // MAX returns NULL on an empty table, and COALESCE turns that into 0, so a new file
            // starts at version 0 and every step runs. Example: if rows 1 through 12 are present,
            // the query yields 12 and only steps 13 to 19 run.
            await using var current = connection.CreateCommand();
            current.Transaction = transaction;
            current.CommandText =
                "SELECT COALESCE(MAX(version), 0) FROM __schema_migrations;";

            var value = await current.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            // SQLite returns the integer as a 64-bit value, and Convert.ToInt32 narrows it to int
            // for the comparisons below.
            var version = Convert.ToInt32(value);

            // A file written by a newer client is refused before anything is changed. The
            // transaction is then disposed without a commit. LocalDatabaseSchema.Version must move
            // together with the last step below.
            if (version > LocalDatabaseSchema.Version)
            {
                throw new InvalidOperationException(
                    $"Database schema {version} is newer than supported schema {LocalDatabaseSchema.Version}.");
            }

            // Step 1 builds the whole baseline schema in one batch. On a new file version is 0, so
            // steps 1 through 19 all run in order within this transaction. Later steps repeat
            // CREATE ... IF NOT EXISTS for several tables defined here, and on a fresh file those
            // repeats do nothing. Their ALTER TABLE statements still add columns this batch leaves
            // out, such as product.marking_required and pos_sale_line.fiscal_posting_part_id.
            if (version < 1)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    // Money, quantities, percentages and timestamps are TEXT columns. Partial
                    // unique indexes carry business rules here. ux_outbox_business_key forbids two
                    // outbox rows with the same non-null business_key but allows any number of
                    // NULLs. ux_product_barcode applies only to non-empty barcodes, so many
                    // products may share an empty one. warehouse_stock is keyed by (warehouse_id,
                    // product_id) and keeps id separately unique. Whether the FOREIGN KEY and ON
                    // DELETE CASCADE clauses are enforced depends on the connection's foreign_keys
                    // setting, which this method does not set.
                    migration.CommandText = """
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
                    // Microsoft.Data.Sqlite runs the statements of a multi-statement CommandText
                    // one after another. If any statement fails, the exception stops the batch,
                    // and the whole migration stays uncommitted.
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // A row with version 1 cannot exist here, because MAX(version) was below 1, so
                    // a plain INSERT cannot collide with the primary key. The later steps use
                    // INSERT OR IGNORE, which keeps them from failing if their version row is
                    // already present.
                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT INTO __schema_migrations(version, applied_at)
VALUES (1, $appliedAt);
""";
                    // Each step takes its own timestamp from the current UTC time, formatted by
                    // SqliteValues.Time. Steps applied in one run therefore carry nearly identical
                    // applied_at values.
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 2 repeats the sync_entity_cache definition from step 1. When step 1 ran in the
            // same call, both statements are no-ops and only version 2 is recorded. On a file
            // already at version 1, the table and its index are created here if they are absent.
            if (version < 2)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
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
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (2, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 3 re-declares the document, revision, stock, sales and POS tables of step 1.
            // CREATE TABLE IF NOT EXISTS never changes an existing table, so any of these that
            // already exists keeps its current columns. Only missing tables and indexes are
            // created.
            if (version < 3)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS receipt_document (
    id TEXT PRIMARY KEY, document_number TEXT NOT NULL, status TEXT NOT NULL,
    warehouse_id TEXT NOT NULL, supplier_id TEXT NOT NULL, user_id TEXT NOT NULL,
    total_purchase_amount TEXT NOT NULL, discount TEXT NOT NULL, final_amount TEXT NOT NULL,
    paid_amount TEXT NOT NULL, comment TEXT, version INTEGER NOT NULL, content_hash TEXT NOT NULL,
    created_at TEXT NOT NULL, updated_at TEXT NOT NULL, posted_at TEXT, posted_by TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_receipt_document_number ON receipt_document(document_number);
CREATE TABLE IF NOT EXISTS receipt_document_line (
    id TEXT PRIMARY KEY, document_id TEXT NOT NULL, line_number INTEGER NOT NULL,
    product_id TEXT NOT NULL, product_name TEXT NOT NULL, sku TEXT, barcode TEXT,
    unit TEXT NOT NULL, quantity TEXT NOT NULL, purchase_price TEXT NOT NULL,
    purchase_amount TEXT NOT NULL, retail_price TEXT NOT NULL, wholesale_price TEXT,
    has_vat INTEGER NOT NULL,
    FOREIGN KEY(document_id) REFERENCES receipt_document(id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_receipt_line_number ON receipt_document_line(document_id,line_number);
CREATE TABLE IF NOT EXISTS revision_session (
    id TEXT PRIMARY KEY, revision_number TEXT NOT NULL, warehouse_id TEXT NOT NULL,
    status TEXT NOT NULL, created_by TEXT NOT NULL, notes TEXT, version INTEGER NOT NULL,
    content_hash TEXT NOT NULL, started_at TEXT NOT NULL, closed_at TEXT,
    created_at TEXT NOT NULL, updated_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_revision_number ON revision_session(revision_number);
CREATE TABLE IF NOT EXISTS revision_line (
    id TEXT PRIMARY KEY, session_id TEXT NOT NULL, line_number INTEGER NOT NULL,
    product_id TEXT NOT NULL, product_name TEXT NOT NULL, unit TEXT NOT NULL,
    system_quantity TEXT NOT NULL, counted_quantity TEXT, difference TEXT NOT NULL,
    status TEXT NOT NULL, adjustment_id TEXT, counted_at TEXT, counted_by TEXT,
    FOREIGN KEY(session_id) REFERENCES revision_session(id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_revision_line_product ON revision_line(session_id,product_id);
CREATE TABLE IF NOT EXISTS warehouse_stock (
    id TEXT NOT NULL UNIQUE, warehouse_id TEXT NOT NULL, product_id TEXT NOT NULL,
    quantity TEXT NOT NULL, reserved_quantity TEXT NOT NULL, available_quantity TEXT NOT NULL,
    last_movement_at TEXT, updated_at TEXT NOT NULL,
    PRIMARY KEY(warehouse_id,product_id)
);
CREATE TABLE IF NOT EXISTS stock_movement (
    id TEXT PRIMARY KEY, product_id TEXT NOT NULL, warehouse_id TEXT NOT NULL,
    qty_delta TEXT NOT NULL, movement_type TEXT NOT NULL, status TEXT NOT NULL,
    source_doc_type TEXT NOT NULL, source_doc_id TEXT NOT NULL, source_line_id TEXT NOT NULL,
    reference_number TEXT, created_by TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_stock_movement_source_line
    ON stock_movement(source_doc_type,source_doc_id,source_line_id,warehouse_id);
CREATE INDEX IF NOT EXISTS ix_stock_movement_stock
    ON stock_movement(warehouse_id,product_id,created_at);
CREATE TABLE IF NOT EXISTS inventory_adjustment (
    id TEXT PRIMARY KEY, adjustment_number TEXT NOT NULL UNIQUE, warehouse_id TEXT NOT NULL,
    product_id TEXT NOT NULL, qty_before TEXT NOT NULL, qty_adjustment TEXT NOT NULL,
    qty_after TEXT NOT NULL, reason TEXT NOT NULL, reason_details TEXT,
    revision_session_id TEXT NOT NULL, revision_line_id TEXT NOT NULL, status TEXT NOT NULL,
    posted_at TEXT, posted_by TEXT, created_by TEXT NOT NULL, created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL, FOREIGN KEY(revision_session_id) REFERENCES revision_session(id)
);
CREATE TABLE IF NOT EXISTS sales_document (
    id TEXT PRIMARY KEY, document_number TEXT NOT NULL, document_date TEXT NOT NULL,
    document_type TEXT NOT NULL, status TEXT NOT NULL, warehouse_id TEXT, customer_id TEXT,
    total_amount TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS sales_document_line (
    id TEXT PRIMARY KEY, document_id TEXT NOT NULL, line_number INTEGER NOT NULL,
    item_type TEXT NOT NULL, product_id TEXT, name TEXT NOT NULL, unit TEXT,
    quantity TEXT NOT NULL, price TEXT NOT NULL, line_amount TEXT NOT NULL,
    FOREIGN KEY(document_id) REFERENCES sales_document(id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sales_document_line_number
    ON sales_document_line(document_id,line_number);
CREATE TABLE IF NOT EXISTS pos_sale (
    id TEXT PRIMARY KEY, receipt_number TEXT NOT NULL, status TEXT NOT NULL,
    warehouse_id TEXT NOT NULL, device_id TEXT NOT NULL, cashier_id TEXT NOT NULL,
    shift_id TEXT, customer_id TEXT, total_amount TEXT NOT NULL, paid_amount TEXT NOT NULL,
    payment_status TEXT NOT NULL, fiscal_status TEXT NOT NULL, created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL, completed_at TEXT, cancelled_at TEXT
);
CREATE TABLE IF NOT EXISTS pos_sale_line (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, line_number INTEGER NOT NULL,
    product_id TEXT NOT NULL, name TEXT NOT NULL, unit TEXT, quantity TEXT NOT NULL,
    price TEXT NOT NULL, discount_amount TEXT NOT NULL, line_amount TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_sale_line_number ON pos_sale_line(sale_id,line_number);
CREATE TABLE IF NOT EXISTS pos_payment (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, payment_method TEXT NOT NULL,
    amount TEXT NOT NULL, status TEXT NOT NULL, external_id TEXT,
    idempotency_key TEXT NOT NULL UNIQUE, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS fiscal_obligation (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, operation_id TEXT NOT NULL UNIQUE,
    operation_type TEXT NOT NULL, status TEXT NOT NULL, payload_json TEXT NOT NULL,
    payload_hash TEXT NOT NULL, external_id TEXT, provider_receipt_id TEXT, fiscal_sign TEXT,
    error_code TEXT, error_message TEXT, attempt_count INTEGER NOT NULL DEFAULT 0,
    next_attempt_at TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (3, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 4 adds sync metadata for sales documents, a per-entity sync state keyed by
            // (table_name, entity_id), and pos_shift. ux_pos_shift_open allows at most one row per
            // (device_id, cashier_id) whose status is exactly 'OPEN'. The comparison is
            // case-sensitive under the default collation, so rows with any other status value are
            // not constrained.
            if (version < 4)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    // The two sync_meta tables hold one row per document or line, keyed by its id
                    // and cascading from it when foreign keys are enforced. The status history
                    // holds many rows per document, indexed by (document_id, changed_at) so it can
                    // be read in time order. ix_document_sync_state_state serves scans by state
                    // and age.
                    migration.CommandText = """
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
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (4, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // ALTER TABLE ADD COLUMN has no IF NOT EXISTS form, so this step relies only on the
            // version guard. Run against a product table that already has marking_required, it
            // raises a duplicate column error and the whole migration rolls back. SQLite requires
            // a non-null default when a NOT NULL column is added this way; existing rows read 0.
            if (version < 5)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE product
    ADD COLUMN marking_required INTEGER NOT NULL DEFAULT 0;
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (5, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Each NOT NULL column gets a default so existing product rows stay valid. Amounts and
            // rates become the text '0', and is_active becomes 1, so every existing product stays
            // active. The category and supplier columns start as NULL. Both new indexes use NOCASE
            // so that category and name lookups can ignore letter case.
            if (version < 6)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE product ADD COLUMN cost_amount TEXT NOT NULL DEFAULT '0';
ALTER TABLE product ADD COLUMN minimum_stock TEXT NOT NULL DEFAULT '0';
ALTER TABLE product ADD COLUMN category_id TEXT;
ALTER TABLE product ADD COLUMN category_name TEXT;
ALTER TABLE product ADD COLUMN tax_rate TEXT NOT NULL DEFAULT '0';
ALTER TABLE product ADD COLUMN supplier_id TEXT;
ALTER TABLE product ADD COLUMN supplier_name TEXT;
ALTER TABLE product ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
CREATE INDEX IF NOT EXISTS ix_product_category_name
    ON product(category_name COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS ix_product_active
    ON product(is_active, name COLLATE NOCASE);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (6, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Order inside this batch matters, because each UPDATE must come after the ALTER that
            // creates the column it writes. document_date is backfilled from created_at on
            // existing receipts. Revision lines that already have a count are marked as checked.
            // Example: a line with counted_quantity '5' gets is_checked 1, while one with NULL
            // keeps the default 0.
            if (version < 7)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE receipt_document ADD COLUMN document_date TEXT;
ALTER TABLE receipt_document ADD COLUMN basis TEXT;
UPDATE receipt_document SET document_date=created_at WHERE document_date IS NULL;

ALTER TABLE receipt_document_line ADD COLUMN batch TEXT;
ALTER TABLE receipt_document_line ADD COLUMN expiry_date TEXT;
ALTER TABLE receipt_document_line ADD COLUMN tax_rate TEXT NOT NULL DEFAULT '0';

ALTER TABLE sales_document ADD COLUMN contract TEXT;
ALTER TABLE sales_document ADD COLUMN reserve_stock INTEGER NOT NULL DEFAULT 0;
ALTER TABLE sales_document_line ADD COLUMN discount_percent TEXT NOT NULL DEFAULT '0';
ALTER TABLE sales_document_line ADD COLUMN tax_rate TEXT NOT NULL DEFAULT '0';

ALTER TABLE revision_line ADD COLUMN unit_price TEXT NOT NULL DEFAULT '0';
ALTER TABLE revision_line ADD COLUMN comment TEXT;
ALTER TABLE revision_line ADD COLUMN is_checked INTEGER NOT NULL DEFAULT 0;
UPDATE revision_line SET is_checked=1 WHERE counted_quantity IS NOT NULL;
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (7, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // The three CREATE TABLE IF NOT EXISTS statements make sure pos_shift, pos_sale and
            // pos_payment exist before the ALTERs and indexes below touch them. On files that
            // already have these tables, the statements are no-ops.
            if (version < 8)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    // The new pos_shift columns hold shift totals, counts and offline-sync flags.
                    // Each NOT NULL column carries a default ('0', 0 or 'pending') so existing
                    // shifts remain valid. cashier_shift_report is unique on (organization_id,
                    // shift_id, report_type, report_hash), so identical report content is stored
                    // only once per shift and report type.
                    migration.CommandText = """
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
    ON pos_shift(device_id,cashier_id) WHERE status='OPEN';
CREATE TABLE IF NOT EXISTS pos_sale (
    id TEXT PRIMARY KEY, receipt_number TEXT NOT NULL, status TEXT NOT NULL,
    warehouse_id TEXT NOT NULL, device_id TEXT NOT NULL, cashier_id TEXT NOT NULL,
    shift_id TEXT, customer_id TEXT, total_amount TEXT NOT NULL, paid_amount TEXT NOT NULL,
    payment_status TEXT NOT NULL, fiscal_status TEXT NOT NULL, created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL, completed_at TEXT, cancelled_at TEXT
);
CREATE TABLE IF NOT EXISTS pos_payment (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, payment_method TEXT NOT NULL,
    amount TEXT NOT NULL, status TEXT NOT NULL, external_id TEXT,
    idempotency_key TEXT NOT NULL UNIQUE, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES pos_sale(id) ON DELETE CASCADE
);

ALTER TABLE pos_shift ADD COLUMN cashbox_id INTEGER;
ALTER TABLE pos_shift ADD COLUMN expected_cash TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN actual_cash TEXT;
ALTER TABLE pos_shift ADD COLUMN cash_sales TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN card_sales TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN mixed_sales TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN refunds TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN discounts TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN deposits TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN withdrawals TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN receipt_count INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_shift ADD COLUMN return_count INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_shift ADD COLUMN discrepancy TEXT NOT NULL DEFAULT '0';
ALTER TABLE pos_shift ADD COLUMN report_id TEXT;
ALTER TABLE pos_shift ADD COLUMN closed_offline INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_shift ADD COLUMN sync_status TEXT NOT NULL DEFAULT 'pending';

CREATE TABLE IF NOT EXISTS cashier_shift_report (
    id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    shift_id TEXT NOT NULL,
    cashier_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    location_id TEXT NOT NULL,
    cashbox_id INTEGER,
    report_type TEXT NOT NULL,
    report_hash TEXT NOT NULL,
    status TEXT NOT NULL,
    period_from TEXT NOT NULL,
    period_to TEXT NOT NULL,
    generated_by TEXT NOT NULL,
    generated_at TEXT NOT NULL,
    finalized_at TEXT,
    opening_balance TEXT NOT NULL,
    gross_sales TEXT NOT NULL,
    refunds TEXT NOT NULL,
    expected_cash TEXT NOT NULL,
    actual_cash TEXT,
    expected_card TEXT NOT NULL,
    discrepancy TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    print_status TEXT NOT NULL DEFAULT 'not_printed',
    print_count INTEGER NOT NULL DEFAULT 0,
    last_printed_at TEXT,
    sync_status TEXT NOT NULL DEFAULT 'pending',
    created_at TEXT NOT NULL,
    FOREIGN KEY(shift_id) REFERENCES pos_shift(id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_cashier_shift_report_hash
    ON cashier_shift_report(organization_id,shift_id,report_type,report_hash);
CREATE INDEX IF NOT EXISTS ix_cashier_shift_report_shift
    ON cashier_shift_report(shift_id,generated_at);
CREATE INDEX IF NOT EXISTS ix_pos_sale_shift_date
    ON pos_sale(shift_id,created_at);
CREATE INDEX IF NOT EXISTS ix_pos_payment_sale_method
    ON pos_payment(sale_id,payment_method,status);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (8, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 9 moves barcodes into a table of their own, keyed by a separate id.
            // ux_product_barcode_active_value makes a normalized barcode unique among active rows
            // only. ux_product_barcode_primary allows at most one active primary barcode per
            // product. Inactive rows are bound by neither rule.
            if (version < 9)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS product_barcode (
    id TEXT PRIMARY KEY,
    product_id TEXT NOT NULL,
    barcode TEXT NOT NULL,
    barcode_normalized TEXT NOT NULL,
    is_primary INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    package_quantity TEXT NOT NULL DEFAULT '1',
    updated_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_product_barcode_active_value
    ON product_barcode(barcode_normalized) WHERE is_active=1;
CREATE UNIQUE INDEX IF NOT EXISTS ux_product_barcode_primary
    ON product_barcode(product_id) WHERE is_primary=1 AND is_active=1;
CREATE INDEX IF NOT EXISTS ix_product_barcode_product
    ON product_barcode(product_id,is_active,is_primary);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // The query reads sqlite_master, and EXISTS returns only 1 or 0. The legacy
                    // import runs only when a table named product is present.
                    await using var productExists = connection.CreateCommand();
                    productExists.Transaction = transaction;
                    productExists.CommandText = """
SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='product');
""";
                    // For the 64-bit integer SQLite returns here, the culture argument has no
                    // effect on the conversion.
                    var exists = Convert.ToInt32(
                        await productExists.ExecuteScalarAsync(cancellationToken)
                            .ConfigureAwait(false),
                        CultureInfo.InvariantCulture);
                    if (exists == 1)
                    {
                        await using var importLegacy = connection.CreateCommand();
                        importLegacy.Transaction = transaction;
                        // Copies each product's non-blank barcode as its active primary barcode.
                        // The id is built from random bytes as lowercase hex in the 8-4-4-4-12
                        // GUID text layout, with '4' opening the third group and 'a' opening the
                        // fourth. Normalization trims, removes ordinary spaces and char(160), then
                        // upper-cases, so ' 46 00ab ' becomes '4600AB'. OR IGNORE skips a product
                        // whose normalized barcode is already held by an active row.
                        importLegacy.CommandText = """
INSERT OR IGNORE INTO product_barcode(
    id,product_id,barcode,barcode_normalized,is_primary,is_active,package_quantity,updated_at)
SELECT lower(hex(randomblob(4)))||'-'||lower(hex(randomblob(2)))||'-4'||
       substr(lower(hex(randomblob(2))),2)||'-a'||substr(lower(hex(randomblob(2))),2)||'-'||
       lower(hex(randomblob(6))),
       id,barcode,upper(replace(replace(trim(barcode),' ',''),char(160),'')),
       1,1,'1',updated_at
FROM product
WHERE trim(barcode)<>'';
""";
                        await importLegacy.ExecuteNonQueryAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (9, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 10: ux_pos_return_full_sale lets a sale have only one return whose status is
            // not 'cancelled', and cancelling that return frees the sale for another. Step 13
            // replaces this index. pos_return_line may reference each original sale line only once
            // per return. pos_refund allows only one refund per return, through its UNIQUE
            // return_id.
            if (version < 10)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS pos_return (
    id TEXT PRIMARY KEY,
    original_sale_id TEXT NOT NULL,
    return_number TEXT NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    status TEXT NOT NULL,
    payment_method TEXT NOT NULL,
    total_amount TEXT NOT NULL,
    fiscal_status TEXT NOT NULL,
    external_id TEXT NOT NULL UNIQUE,
    created_by TEXT NOT NULL,
    shift_id TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    completed_at TEXT,
    FOREIGN KEY (original_sale_id) REFERENCES pos_sale(id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_return_full_sale
    ON pos_return(original_sale_id)
    WHERE status <> 'cancelled';

CREATE TABLE IF NOT EXISTS pos_return_line (
    id TEXT PRIMARY KEY,
    return_id TEXT NOT NULL,
    original_sale_line_id TEXT NOT NULL,
    line_number INTEGER NOT NULL,
    product_id TEXT NOT NULL,
    name TEXT NOT NULL,
    unit TEXT,
    quantity TEXT NOT NULL,
    price TEXT NOT NULL,
    line_amount TEXT NOT NULL,
    fiscal_posting_part_id INTEGER,
    FOREIGN KEY (return_id) REFERENCES pos_return(id) ON DELETE CASCADE,
    FOREIGN KEY (original_sale_line_id) REFERENCES pos_sale_line(id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_return_line_number
    ON pos_return_line(return_id,line_number);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_return_original_line
    ON pos_return_line(return_id,original_sale_line_id);

CREATE TABLE IF NOT EXISTS pos_refund (
    id TEXT PRIMARY KEY,
    return_id TEXT NOT NULL UNIQUE,
    original_payment_id TEXT NOT NULL,
    payment_method TEXT NOT NULL,
    amount TEXT NOT NULL,
    status TEXT NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    external_id TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (return_id) REFERENCES pos_return(id) ON DELETE CASCADE,
    FOREIGN KEY (original_payment_id) REFERENCES pos_payment(id)
);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var saleLineExists = connection.CreateCommand();
                    saleLineExists.Transaction = transaction;
                    saleLineExists.CommandText = """
SELECT
    CASE
      WHEN NOT EXISTS(
        SELECT 1 FROM sqlite_master
        WHERE type='table' AND name='pos_sale_line') THEN 0
      WHEN EXISTS(
        SELECT 1 FROM pragma_table_info('pos_sale_line')
        WHERE name='fiscal_posting_part_id') THEN 2
      ELSE 1
    END;
""";
                    // The CASE always produces 0, 1 or 2, so the conversion never sees NULL.
                    var saleLineState = Convert.ToInt32(
                        await saleLineExists.ExecuteScalarAsync(cancellationToken)
                            .ConfigureAwait(false),
                        CultureInfo.InvariantCulture);
                    // Only state 1 runs the ALTER. In state 2 it would fail with a duplicate
                    // column error, and in state 0 with a missing table error; either would abort
                    // the migration. On a fresh file, step 1 created pos_sale_line without this
                    // column, so the state is 1 and the column is added.
                    if (saleLineState == 1)
                    {
                        await using var addColumn = connection.CreateCommand();
                        addColumn.Transaction = transaction;
                        addColumn.CommandText = """
ALTER TABLE pos_sale_line ADD COLUMN fiscal_posting_part_id INTEGER;
""";
                        await addColumn.ExecuteNonQueryAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (10, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 11: ux_pos_checkout_intent_active allows only one intent per fingerprint to be
            // in any of the five listed in-flight states at a time. Once an intent moves to any
            // other state, a new intent with the same fingerprint can be inserted. Terminal
            // attempts are unique per (checkout_intent_id, part_index). Both tables have a (state,
            // updated_at) index for scanning by state and age.
            if (version < 11)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS pos_checkout_intent (
    id TEXT PRIMARY KEY,
    fingerprint TEXT NOT NULL,
    request_json TEXT NOT NULL,
    state TEXT NOT NULL,
    sale_id TEXT,
    last_error TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_checkout_intent_active
    ON pos_checkout_intent (fingerprint)
    WHERE state IN (
        'planned',
        'terminal_processing',
        'terminal_unknown',
        'terminal_succeeded',
        'committing'
    );

CREATE INDEX IF NOT EXISTS ix_pos_checkout_intent_recovery
    ON pos_checkout_intent (state, updated_at);

CREATE TABLE IF NOT EXISTS pos_terminal_attempt (
    operation_id TEXT PRIMARY KEY,
    checkout_intent_id TEXT NOT NULL,
    part_index INTEGER NOT NULL,
    payment_method TEXT NOT NULL,
    amount TEXT NOT NULL,
    state TEXT NOT NULL,
    external_id TEXT,
    vendor_code TEXT,
    message TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    UNIQUE (checkout_intent_id, part_index),
    FOREIGN KEY (checkout_intent_id)
        REFERENCES pos_checkout_intent(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_pos_terminal_attempt_recovery
    ON pos_terminal_attempt (state, updated_at);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (11, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 12 repeats the inventory transfer tables and indexes as step 1 declares them.
            // Because of IF NOT EXISTS they are created only where absent, so on a fresh file this
            // step only records version 12.
            if (version < 12)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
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
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (12, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 13: existing returns get full_return 1 and so stay under the same one-per-sale
            // rule as before. The old index is dropped and replaced by one that also requires
            // full_return=1. A sale can still have only one non-cancelled full return, but returns
            // with full_return 0 are no longer limited by it. The ALTER relies on pos_return from
            // step 10.
            if (version < 13)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE pos_return ADD COLUMN full_return INTEGER NOT NULL DEFAULT 1;
DROP INDEX IF EXISTS ux_pos_return_full_sale;
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_return_one_full_sale
    ON pos_return(original_sale_id)
    WHERE status <> 'cancelled' AND full_return=1;
CREATE INDEX IF NOT EXISTS ix_pos_return_sale_status
    ON pos_return(original_sale_id,status,created_at);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (13, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 14 reuses the migration command for the existence query. It then drops and
            // re-creates ux_stock_movement_source_line on the same four columns. The CREATE has no
            // IF NOT EXISTS, so the DROP before it is required. If stock_movement already holds
            // two rows with equal values in those four columns, building the unique index fails
            // and nothing in this run is committed.
            if (version < 14)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
SELECT EXISTS(
    SELECT 1 FROM sqlite_master
    WHERE type='table' AND name='stock_movement');
""";
                    var tableExists = Convert.ToInt32(
                        await migration.ExecuteScalarAsync(cancellationToken)
                            .ConfigureAwait(false),
                        CultureInfo.InvariantCulture);
                    // When stock_movement is absent, the index is not built and this step only
                    // records version 14.
                    if (tableExists == 1)
                    {
                        await using var rebuild = connection.CreateCommand();
                        rebuild.Transaction = transaction;
                        rebuild.CommandText = """
DROP INDEX IF EXISTS ux_stock_movement_source_line;
CREATE UNIQUE INDEX ux_stock_movement_source_line
    ON stock_movement(
        source_doc_type,
        source_doc_id,
        source_line_id,
        warehouse_id);
""";
                        await rebuild.ExecuteNonQueryAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (14, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 15 adds counterparty master data. The bin and iin indexes are partial and not
            // unique. They cover only rows with a non-blank value, so SQLite can use them only for
            // lookups whose WHERE implies that condition. By default a new row is resident, with
            // country 'KZ', no role flags set and sync_version 1.
            if (version < 15)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS counterparty (
    id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    type TEXT NOT NULL,
    status TEXT NOT NULL,
    full_name TEXT NOT NULL,
    short_name TEXT,
    bin TEXT,
    iin TEXT,
    is_resident INTEGER NOT NULL DEFAULT 1,
    country TEXT NOT NULL DEFAULT 'KZ',
    is_supplier INTEGER NOT NULL DEFAULT 0,
    is_customer INTEGER NOT NULL DEFAULT 0,
    is_other_partner INTEGER NOT NULL DEFAULT 0,
    vat_payer INTEGER NOT NULL DEFAULT 0,
    vat_certificate_number TEXT,
    legal_address TEXT,
    actual_address TEXT,
    phone TEXT,
    email TEXT,
    contact_person TEXT,
    contact_position TEXT,
    bank_name TEXT,
    bik TEXT,
    iik TEXT,
    default_contract TEXT,
    default_price_type TEXT,
    payment_term_days INTEGER,
    credit_limit TEXT,
    notes TEXT,
    sync_version INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    deleted_at TEXT
);
CREATE INDEX IF NOT EXISTS ix_counterparty_org_bin
    ON counterparty(organization_id, bin)
    WHERE bin IS NOT NULL AND trim(bin) <> '';
CREATE INDEX IF NOT EXISTS ix_counterparty_org_iin
    ON counterparty(organization_id, iin)
    WHERE iin IS NOT NULL AND trim(iin) <> '';
CREATE INDEX IF NOT EXISTS ix_counterparty_org_name
    ON counterparty(organization_id, full_name COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS ix_counterparty_org_roles
    ON counterparty(organization_id, status, is_supplier, is_customer);
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (15, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 16 adds four nullable snapshot columns. Existing documents read NULL in all of
            // them, since this step does no backfill.
            if (version < 16)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE sales_document ADD COLUMN counterparty_snapshot TEXT;
ALTER TABLE sales_document ADD COLUMN organization_snapshot TEXT;
ALTER TABLE receipt_document ADD COLUMN supplier_snapshot TEXT;
ALTER TABLE receipt_document ADD COLUMN organization_snapshot TEXT;
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (16, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 17: existing sales documents read price_type 'retail' through the column
            // default, and new rows inserted without this column get the same value.
            if (version < 17)
            {
                await using (var migration = connection.CreateCommand())
                {
                    migration.Transaction = transaction;
                    migration.CommandText = """
ALTER TABLE sales_document
ADD COLUMN price_type TEXT NOT NULL DEFAULT 'retail';
""";
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (17, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 18 introduces warehouse_product_price as a relational copy of the
            // 'warehouseProductPrices' entries held as JSON in sync_entity_cache. It backfills the
            // table and installs triggers that keep it current as the cache changes. The
            // sync_entity_cache CREATE makes sure the source table exists before the backfill and
            // the triggers refer to it.
            if (version < 18)
            {
                await using (var migration = connection.CreateCommand())
                {
                    // The insert trigger upserts the price for each qualifying new cache row. The
                    // update trigger does the same when payload_json, deleted or updated_at
                    // change. For ids and price it falls back to the OLD payload, so a tombstone
                    // payload without them still reaches the right row. Both triggers overwrite an
                    // existing price only when the new updated_at is not earlier, compared as
                    // text. Setting deleted to 1 sets is_active 0 and leaves the price row in
                    // place.
                    migration.Transaction = transaction;
                    // The backfill keeps only the cache row with the latest updated_at for each
                    // (warehouseId, productId) pair, using ROW_NUMBER in descending order and row
                    // 1. A deleted cache row yields is_active 0, and a missing isActive key yields
                    // 1. Example: cache rows for the same pair at T1 < T2 insert only the T2
                    // values. The outer WHERE also lets SQLite parse ON CONFLICT after a SELECT.
                    migration.CommandText = """
CREATE TABLE IF NOT EXISTS sync_entity_cache (
    table_name TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    deleted INTEGER NOT NULL DEFAULT 0,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (table_name, entity_id)
);
CREATE TABLE IF NOT EXISTS warehouse_product_price (
    warehouse_id TEXT NOT NULL,
    product_id TEXT NOT NULL,
    price_amount TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(warehouse_id,product_id)
);
INSERT INTO warehouse_product_price(
    warehouse_id,product_id,price_amount,is_active,updated_at)
SELECT warehouse_id,product_id,price_amount,is_active,updated_at
FROM (
    SELECT
        CAST(json_extract(payload_json,'$.warehouseId') AS TEXT) warehouse_id,
        CAST(json_extract(payload_json,'$.productId') AS TEXT) product_id,
        CAST(json_extract(payload_json,'$.price') AS TEXT) price_amount,
        CASE
          WHEN deleted=1 THEN 0
          ELSE CAST(COALESCE(json_extract(payload_json,'$.isActive'),1) AS INTEGER)
        END is_active,
        updated_at,
        ROW_NUMBER() OVER (
            PARTITION BY
                json_extract(payload_json,'$.warehouseId'),
                json_extract(payload_json,'$.productId')
            ORDER BY updated_at DESC
        ) row_number
    FROM sync_entity_cache
    WHERE table_name='warehouseProductPrices'
      AND json_extract(payload_json,'$.warehouseId') IS NOT NULL
      AND json_extract(payload_json,'$.productId') IS NOT NULL
      AND json_extract(payload_json,'$.price') IS NOT NULL
)
WHERE row_number=1
ON CONFLICT(warehouse_id,product_id) DO UPDATE SET
    price_amount=excluded.price_amount,
    is_active=excluded.is_active,
    updated_at=excluded.updated_at;
CREATE TRIGGER IF NOT EXISTS trg_sync_cache_warehouse_price_insert
AFTER INSERT ON sync_entity_cache
WHEN NEW.table_name='warehouseProductPrices'
  AND json_extract(NEW.payload_json,'$.warehouseId') IS NOT NULL
  AND json_extract(NEW.payload_json,'$.productId') IS NOT NULL
  AND json_extract(NEW.payload_json,'$.price') IS NOT NULL
BEGIN
    INSERT INTO warehouse_product_price(
        warehouse_id,product_id,price_amount,is_active,updated_at)
    VALUES(
        CAST(json_extract(NEW.payload_json,'$.warehouseId') AS TEXT),
        CAST(json_extract(NEW.payload_json,'$.productId') AS TEXT),
        CAST(json_extract(NEW.payload_json,'$.price') AS TEXT),
        CASE
          WHEN NEW.deleted=1 THEN 0
          ELSE CAST(COALESCE(json_extract(NEW.payload_json,'$.isActive'),1) AS INTEGER)
        END,
        NEW.updated_at)
    ON CONFLICT(warehouse_id,product_id) DO UPDATE SET
        price_amount=excluded.price_amount,
        is_active=excluded.is_active,
        updated_at=excluded.updated_at
    WHERE excluded.updated_at>=warehouse_product_price.updated_at;
END;
CREATE TRIGGER IF NOT EXISTS trg_sync_cache_warehouse_price_update
AFTER UPDATE OF payload_json,deleted,updated_at ON sync_entity_cache
WHEN NEW.table_name='warehouseProductPrices'
  AND COALESCE(
        json_extract(NEW.payload_json,'$.warehouseId'),
        json_extract(OLD.payload_json,'$.warehouseId')) IS NOT NULL
  AND COALESCE(
        json_extract(NEW.payload_json,'$.productId'),
        json_extract(OLD.payload_json,'$.productId')) IS NOT NULL
  AND COALESCE(
        json_extract(NEW.payload_json,'$.price'),
        json_extract(OLD.payload_json,'$.price')) IS NOT NULL
BEGIN
    INSERT INTO warehouse_product_price(
        warehouse_id,product_id,price_amount,is_active,updated_at)
    VALUES(
        CAST(COALESCE(
            json_extract(NEW.payload_json,'$.warehouseId'),
            json_extract(OLD.payload_json,'$.warehouseId')) AS TEXT),
        CAST(COALESCE(
            json_extract(NEW.payload_json,'$.productId'),
            json_extract(OLD.payload_json,'$.productId')) AS TEXT),
        CAST(COALESCE(
            json_extract(NEW.payload_json,'$.price'),
            json_extract(OLD.payload_json,'$.price')) AS TEXT),
        CASE
          WHEN NEW.deleted=1 THEN 0
          ELSE CAST(COALESCE(json_extract(NEW.payload_json,'$.isActive'),1) AS INTEGER)
        END,
        NEW.updated_at)
    ON CONFLICT(warehouse_id,product_id) DO UPDATE SET
        price_amount=excluded.price_amount,
        is_active=excluded.is_active,
        updated_at=excluded.updated_at
    WHERE excluded.updated_at>=warehouse_product_price.updated_at;
END;
CREATE INDEX IF NOT EXISTS ix_sync_cache_live_table_updated
    ON sync_entity_cache(table_name,deleted,updated_at DESC);
CREATE INDEX IF NOT EXISTS ix_sync_cache_warehouse_price
    ON sync_entity_cache(
        table_name,
        deleted,
        json_extract(payload_json,'$.warehouseId'),
        json_extract(payload_json,'$.productId'),
        updated_at DESC)
    WHERE table_name='warehouseProductPrices';
CREATE INDEX IF NOT EXISTS ix_sync_cache_barcode
    ON sync_entity_cache(
        table_name,
        deleted,
        upper(replace(trim(COALESCE(json_extract(payload_json,'$.barcode'),'')),' ','')))
    WHERE table_name IN ('products','productBarcodes','productSaleUnits');
""";
                    // The two json_extract indexes are expression indexes and are also partial.
                    // SQLite uses them only for queries that repeat the same expressions and whose
                    // WHERE implies the listed table_name condition.
                    // ix_sync_cache_live_table_updated serves scans of live or deleted rows per
                    // table, newest first.
                    await migration.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // Each statement from PerformanceIndexesSchemaV18.OptionalIndexSql runs in its
                    // own command, so a filtered failure skips only that one statement and the
                    // rest still run.
                    foreach (var sql in PerformanceIndexesSchemaV18.OptionalIndexSql)
                    {
                        await using var optional = connection.CreateCommand();
                        optional.Transaction = transaction;
                        optional.CommandText = sql;
                        // Only SQLITE_ERROR whose message mentions a missing table or column is
                        // swallowed, matched case-insensitively on the message text. These errors
                        // arise while the statement is being prepared, so nothing was changed and
                        // the transaction carries on. Any other error propagates and leaves the
                        // migration uncommitted.
                        try
                        {
                            await optional.ExecuteNonQueryAsync(cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (SqliteException ex)
                            when (ex.SqliteErrorCode == raw.SQLITE_ERROR &&
                                  (ex.Message.Contains(
                                       "no such table",
                                       StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains(
                                       "no such column",
                                       StringComparison.OrdinalIgnoreCase)))
                        {
                            // Таблица относится к другому bounded context или
                            // ещё не создана в этой локальной базе.
                        }
                    }

                    await using var record = connection.CreateCommand();
                    record.Transaction = transaction;
                    record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (18, $appliedAt);
""";
                    record.Parameters.AddWithValue(
                        "$appliedAt",
                        SqliteValues.Time(DateTimeOffset.UtcNow));
                    await record.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Step 19 has no batch of its own. It runs each statement of
            // MarkingCategorySchemaV19.Statements separately, so that failures can be filtered one
            // statement at a time.
            if (version < 19)
            {
                foreach (var sql in MarkingCategorySchemaV19.Statements)
                {
                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    // Tolerated errors are SQLITE_ERROR messages mentioning a missing table or a
                    // duplicate column name. A missing-column message is not in this filter,
                    // unlike step 18, so it propagates and aborts the migration.
                    try
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (SqliteException exception)
                        when (exception.SqliteErrorCode == raw.SQLITE_ERROR &&
                              (exception.Message.Contains(
                                   "no such table",
                                   StringComparison.OrdinalIgnoreCase) ||
                               exception.Message.Contains(
                                   "duplicate column name",
                                   StringComparison.OrdinalIgnoreCase)))
                    {
                        // В старой локальной базе может отсутствовать этот
                        // прикладной срез. ALTER не IF NOT EXISTS, поэтому
                        // отдельно допускаем его уже примененным для миграции.
                    }
                }

                // Version 19 is recorded even when the filter above skipped some statements, so a
                // later run does not retry them.
                await using var record = connection.CreateCommand();
                record.Transaction = transaction;
                record.CommandText = """
INSERT OR IGNORE INTO __schema_migrations(version, applied_at)
VALUES (19, $appliedAt);
""";
                record.Parameters.AddWithValue(
                    "$appliedAt",
                    SqliteValues.Time(DateTimeOffset.UtcNow));
                await record.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // This commit makes every applied step and its version row durable together. An
            // exception anywhere above skips it, and disposing the transaction then discards all
            // of this run's changes.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The transaction's await using has already disposed it at the end of the try block,
            // so the connection is never closed with that transaction still open. This also runs
            // when the newer-schema check throws.
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}
