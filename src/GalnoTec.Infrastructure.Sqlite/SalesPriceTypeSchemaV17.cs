/*
 * Adds price_type to sales_document, giving every existing row the value 'retail'.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class SalesPriceTypeSchemaV17
{
    public const string CreateSql = """
        ALTER TABLE sales_document
        ADD COLUMN price_type TEXT NOT NULL DEFAULT 'retail';
        """;
}
