/*
 * Adds cost, stock minimum, category, tax, supplier and active-flag columns to product, plus two
 * lookup indexes.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class ProductMetadataSchemaV6
{
    /// <summary>
    /// SQLite requires a default on each NOT NULL added column, which also fills existing rows.
    /// Rerunning ADD COLUMN fails on the duplicate column.
    /// </summary>
    public const string CreateSql = """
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
}
