using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Projects synced document rows into the local document tables that the reports and the Z-2
/// invoice read. Other tables stay in the sync cache only.
/// </summary>
internal static class SyncDocumentMaterializer
{
    private static readonly IReadOnlyDictionary<string, string> LocalTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["receiptDocuments"] = "receipt_document",
        ["receiptDocumentItems"] = "receipt_document_line",
        ["revisionSessions"] = "revision_session",
        ["revisionLines"] = "revision_line",
        ["salesDocuments"] = "sales_document",
        ["salesDocumentItems"] = "sales_document_line",
        ["salesDocumentStatusHistory"] = "sales_document_status_history",
        ["stockMovements"] = "stock_movement",
        ["workShifts"] = "pos_shift",
        ["cashierShiftReports"] = "cashier_shift_report"
    };

    /// <summary>
    /// Rows are matched by id. Each camelCase field fills the snake_case column of the same name
    /// (documentNumber goes to document_number); fields without a column are left out. A delete
    /// removes the row, and the schema's cascades remove its lines.
    /// </summary>
    public static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        JsonElement record,
        bool deleted,
        CancellationToken cancellationToken)
    {
        if (!LocalTables.TryGetValue(table, out var localTable) ||
            record.ValueKind != JsonValueKind.Object ||
            !record.TryGetProperty("id", out var id) ||
            id.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$id", id.ToString());
        if (deleted)
        {
            command.CommandText = $"DELETE FROM {localTable} WHERE id = $id;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        var columns = await ColumnsAsync(connection, transaction, localTable, cancellationToken).ConfigureAwait(false);
        var values = record.EnumerateObject()
            .Select(property => (Column: SnakeCase(property.Name), property.Value))
            .Where(value => value.Column != "id" && columns.Contains(value.Column))
            .DistinctBy(value => value.Column)
            .ToArray();
        for (var index = 0; index < values.Length; index++)
        {
            command.Parameters.AddWithValue($"$p{index}", Value(values[index].Value));
        }

        var names = values.Select(value => value.Column).ToArray();
        command.CommandText = $"""
            INSERT INTO {localTable}(id{string.Concat(names.Select(name => ", " + name))})
            VALUES($id{string.Concat(names.Select((_, index) => $", $p{index}"))})
            ON CONFLICT(id) DO {(names.Length == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", names.Select(name => $"{name} = excluded.{name}")))};
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<HashSet<string>> ColumnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string localTable,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT name FROM pragma_table_info($table);";
        command.Parameters.AddWithValue("$table", localTable);
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    private static string SnakeCase(string name)
    {
        var builder = new StringBuilder(name.Length + 8);
        foreach (var character in name)
        {
            if (char.IsUpper(character) && builder.Length > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Numbers keep their JSON text, as the schema stores amounts and quantities; flags become 0/1;
    /// objects and arrays, such as snapshots, are stored as JSON.
    /// </summary>
    private static object Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
        _ => value.GetRawText()
    };
}
