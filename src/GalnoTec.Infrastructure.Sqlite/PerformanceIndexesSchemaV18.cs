/*
 * Sets up a SQLite cache of synced entities, stored as JSON payloads keyed by source table name
 * and entity id, and derives a warehouse_product_price table from the cached
 * warehouseProductPrices rows. CreateSql first creates both tables. It then backfills the price
 * table from rows already cached, installs insert and update triggers on the cache that upsert
 * into it, and finally adds indexes on the cache. OptionalIndexSql is a separate list of index
 * statements for other tables.
 */
namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Every CREATE in CreateSql uses IF NOT EXISTS, and the backfill ends in an upsert on the price
/// table's key, so running the script again updates existing price rows instead of failing on
/// duplicates. The expression and partial indexes help only queries that repeat the same expression
/// and table_name filter. For example, a barcode lookup must compare against
/// upper(replace(trim(COALESCE(json_extract(payload_json,'$.barcode'),'')),' ','')), which turns '
/// ab 12 ' into 'AB12'.
/// </summary>
internal static class PerformanceIndexesSchemaV18
{
    /// <summary>
    /// The backfill keeps only the cached row with the latest updated_at for each warehouseId and
    /// productId pair, and it overwrites an existing price row unconditionally. Both triggers
    /// overwrite only when the incoming updated_at is not older, and that check compares text, so
    /// it follows time order only when timestamps share one format, such as SqliteValues.Time
    /// output. A deleted cache row yields is_active 0, and a missing isActive defaults to 1. The
    /// update trigger falls back to the old payload for each key, so setting deleted=1 with payload
    /// {} marks the existing pair inactive and keeps its old price.
    /// </summary>
    public const string CreateSql = """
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
    /// <summary>
    /// Each statement is its own string and can be executed independently; none of the tables they
    /// touch is created by CreateSql. The NOCASE indexes serve only comparisons that use that
    /// collation. ix_product_nkt_search covers only rows with a non-empty nkt_code, so a query must
    /// carry a condition that implies this before SQLite can use it.
    /// </summary>
    public static IReadOnlyList<string> OptionalIndexSql { get; } = new[]
    {
        """
        CREATE INDEX IF NOT EXISTS ix_product_article_search ON product(article COLLATE NOCASE);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_product_nkt_search
            ON product(nkt_code COLLATE NOCASE)
            WHERE nkt_code IS NOT NULL AND nkt_code<>'';
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_fiscal_obligation_dispatch
            ON fiscal_obligation(status,next_attempt_at,created_at);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_pos_sale_status_date
            ON pos_sale(status,fiscal_status,created_at DESC);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_pos_sale_device_cashier_date
            ON pos_sale(device_id,cashier_id,created_at DESC);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_receipt_document_status_date
            ON receipt_document(status,created_at DESC);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_sales_document_status_date
            ON sales_document(status,document_date DESC);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_revision_session_status_date
            ON revision_session(status,started_at DESC);
        """,
        """
        CREATE INDEX IF NOT EXISTS ix_stock_movement_source
            ON stock_movement(source_doc_type,source_doc_id,created_at);
        """
    };
}
