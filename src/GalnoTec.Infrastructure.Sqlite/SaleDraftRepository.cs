/*
 * Stores sale drafts in the local SQLite database and reads them back. SaveAsync runs one
 * transaction: it upserts the draft header, deletes all of the draft's line rows, upserts each
 * line's product, and reinserts the lines. LoadAsync rebuilds a draft from one joined query.
 * DeleteAsync removes the header row. Each call opens and disposes its own connection from the
 * factory, so the repository keeps no state between calls.
 */
using GalnoTec.Domain;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed class SaleDraftRepository
{
    private readonly LocalDatabaseConnectionFactory _factory;

    public SaleDraftRepository(LocalDatabaseConnectionFactory factory) => _factory = factory;

    public async Task SaveAsync(SaleDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The header, the delete and every line insert share this transaction. If any step throws,
        // the transaction is disposed without commit, and the stored draft stays as it was.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var now = SqliteValues.Time(DateTimeOffset.UtcNow);
        await using var headerCommand = connection.CreateCommand();
        headerCommand.Transaction = transaction;
        // A new id gets created_at and updated_at set to the same time. For an existing id, only
        // updated_at is refreshed, so the original creation time is kept.
        headerCommand.CommandText = """
            INSERT INTO sale_draft(id, created_at, updated_at) VALUES ($id, $now, $now)
            ON CONFLICT(id) DO UPDATE SET updated_at = excluded.updated_at;
            """;
        // The Guid is written in "D" form, 36 hyphenated characters. Every command here uses this
        // same form, so the keys match across tables.
        headerCommand.Parameters.AddWithValue("$id", draft.Id.ToString("D"));
        headerCommand.Parameters.AddWithValue("$now", now);
        await headerCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // All old lines are removed before the current ones are reinserted. Lines taken out of the
        // draft disappear, and line numbers start again from zero.
        await using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = "DELETE FROM sale_draft_line WHERE draft_id = $id;";
        deleteCommand.Parameters.AddWithValue("$id", draft.Id.ToString("D"));
        await deleteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        for (var index = 0; index < draft.Lines.Count; index++)
        {
            var line = draft.Lines[index];
            // The product row is written before its line, so the product_id in the line refers to
            // a product row holding the draft's current product data.
            await ProductRepository.UpsertAsync(connection, transaction, line.Product, cancellationToken).ConfigureAwait(false);
            await using var lineCommand = connection.CreateCommand();
            lineCommand.Transaction = transaction;
            lineCommand.CommandText = """
                INSERT INTO sale_draft_line(draft_id, product_id, line_number, quantity, discount_percent)
                VALUES ($draftId, $productId, $lineNumber, $quantity, $discount);
                """;
            lineCommand.Parameters.AddWithValue("$draftId", draft.Id.ToString("D"));
            lineCommand.Parameters.AddWithValue("$productId", line.Product.Id.ToString("D"));
            // Line numbers are zero-based list positions, so the third line is stored as 2.
            // LoadAsync orders by this column to restore the list order.
            lineCommand.Parameters.AddWithValue("$lineNumber", index);
            lineCommand.Parameters.AddWithValue("$quantity", SqliteValues.Decimal(line.Quantity));
            lineCommand.Parameters.AddWithValue("$discount", SqliteValues.Decimal(line.DiscountPercent));
            await lineCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<StoredSaleDraft?> LoadAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The LEFT JOINs return a row even when the draft has no lines; the product and line
        // columns are then NULL. A draft id that is not found returns no rows at all.
        command.CommandText = """
            SELECT d.created_at, d.updated_at,
                   p.id, p.article, p.name, p.barcode, p.unit, p.price_amount, p.currency,
                   p.available_quantity, p.is_weighted, p.nkt_code,
                   l.quantity, l.discount_percent, l.line_number
            FROM sale_draft d
            LEFT JOIN sale_draft_line l ON l.draft_id = d.id
            LEFT JOIN product p ON p.id = l.product_id
            WHERE d.id = $id
            ORDER BY l.line_number;
            """;
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        DateTimeOffset? createdAt = null;
        DateTimeOffset? updatedAt = null;
        var lines = new List<StoredSaleDraftLine>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The header columns repeat on every joined row, so only the first row's values are
            // taken.
            createdAt ??= SqliteValues.ReadTime(reader.GetString(0));
            updatedAt ??= SqliteValues.ReadTime(reader.GetString(1));
            // A NULL product id marks the single empty row of a draft without lines, or a line
            // whose product row is missing. Such rows add no line.
            if (!reader.IsDBNull(2))
            {
                var product = new Product(
                    Guid.Parse(reader.GetString(2)), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6),
                    new Money(SqliteValues.ReadDecimal(reader.GetString(7)), reader.GetString(8)),
                    SqliteValues.ReadDecimal(reader.GetString(9)), reader.GetInt64(10) != 0, reader.IsDBNull(11) ? null : reader.GetString(11));
                lines.Add(new StoredSaleDraftLine(product, SqliteValues.ReadDecimal(reader.GetString(12)), SqliteValues.ReadDecimal(reader.GetString(13)), reader.GetInt32(14)));
            }
        }

        // createdAt is only null when no row was read, meaning the draft does not exist. Otherwise
        // both timestamps were set from the first row.
        return createdAt is null ? null : new StoredSaleDraft(id, createdAt.Value, updatedAt!.Value, lines);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sale_draft WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
