/*
 * Immutable records describing a report: title, subtitle, columns, rows of nullable values, and
 * string-keyed totals.
 */
namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Numeric and IncludeInTotals both default to false when omitted.
/// </summary>
public sealed record ReportColumn(string Header, bool Numeric = false, bool IncludeInTotals = false);

public sealed record ReportDocument(
    string Title,
    string Subtitle,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<object?[]> Rows,
    IReadOnlyDictionary<string, string?> Totals);
