/*
 * Converts times and decimals to and from invariant-culture text for SQLite columns, and lists the
 * product marking-category column additions.
 */
using System.Globalization;

namespace GalnoTec.Infrastructure.Sqlite;

internal static class SqliteValues
{
    /// <summary>
    /// Converting to UTC before the round-trip "O" format gives every stored time the same +00:00
    /// offset and width, so text order matches time order.
    /// </summary>
    public static string Time(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O");
    public static DateTimeOffset ReadTime(string value)
        => DateTimeOffset.Parse(value,
            CultureInfo.InvariantCulture);
    public static string Decimal(decimal value)
        => value.ToString(CultureInfo.InvariantCulture);
    public static decimal ReadDecimal(string value)
        => decimal.Parse(value,
            CultureInfo.InvariantCulture);
}

internal static class MarkingCategorySchemaV19
{
    public static IReadOnlyList<string> Statements { get; } = new[]
    { "ALTER TABLE product ADD COLUMN marking_category_id INTEGER;",
      "ALTER TABLE product ADD COLUMN marking_category_name TEXT;" };
}
