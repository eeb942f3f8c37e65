/*
 * Adds a marking_required flag to product, setting every existing row to 0.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class MarkingSchemaV5
{
    public const string CreateSql = """
        ALTER TABLE product
            ADD COLUMN marking_required INTEGER NOT NULL DEFAULT 0;
        """;
}
