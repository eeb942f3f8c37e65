/*
 * Adds a product_barcode table allowing several barcodes per product. Active normalized values are
 * unique across all products, and each product can have at most one active primary barcode.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class ProductBarcodeSchemaV9
{
    public const string CreateSql = """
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

    /// <summary>
    /// Copies each product's non-blank barcode in as its active primary. The id is random hex laid
    /// out 8-4-4-4-12, with literal '4' and 'a' prefixes. Normalizing trims, removes spaces and
    /// char(160), and uppercases, so ' ab 12 ' becomes 'AB12'. INSERT OR IGNORE silently skips any
    /// row hitting a unique index, such as two products whose barcodes normalize alike.
    /// </summary>
    public const string ImportLegacySql = """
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
}
