/*
 * Rebuilds the stock_movement source-line unique index on four columns.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class MultiWarehouseMovementSchemaV14
{
    /// <summary>
    /// The drop frees the index name, so the CREATE needs no IF NOT EXISTS.
    /// </summary>
    public const string CreateSql = """
        DROP INDEX IF EXISTS ux_stock_movement_source_line;
        CREATE UNIQUE INDEX ux_stock_movement_source_line
            ON stock_movement(
                source_doc_type,
                source_doc_id,
                source_line_id,
                warehouse_id);
        """;
}
