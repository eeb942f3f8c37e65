/*
 * Stores inventory transfer documents in SQLite as one header row plus line rows. Each public
 * method opens its own connection from the factory. CreateAsync builds an empty draft and hands it
 * to SaveAsync. SaveAsync upserts the header and replaces every line inside one transaction.
 * GetAsync reads the header and then its lines, ListAsync returns headers only, and SetStatusAsync
 * changes status fields without touching the lines.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed class InventoryTransferRepository
{
    /// <summary>
    /// Only the factory is kept between calls, and no connection is held.
    /// </summary>
    private readonly LocalDatabaseConnectionFactory factory;

    public InventoryTransferRepository(LocalDatabaseConnectionFactory factory) =>
        this.factory = factory;

    /// <summary>
    /// The draft has no reason, error, posted time or lines, and its created and updated times are
    /// the same UTC instant. The idempotency key is built from the new id, so id "abc" gives
    /// "inventory-transfer:abc". The in-memory object is returned after it has been saved.
    /// </summary>
    public async Task<InventoryTransferDocument> CreateAsync(
        string sourceWarehouseId,
        string targetWarehouseId,
        CancellationToken cancellationToken = default)
    {
        ValidateWarehouses(sourceWarehouseId, targetWarehouseId);
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString();
        var document = new InventoryTransferDocument(
            id,
            $"ПР-{DateTime.Now:yyyyMMdd-HHmmss}",
            sourceWarehouseId,
            targetWarehouseId,
            null,
            "draft",
            "inventory-transfer:" + id,
            null,
            now,
            now,
            null,
            Array.Empty<InventoryTransferLine>());
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return document;
    }

    /// <summary>
    /// Every rule is checked before a connection is opened, so a rejected document writes nothing.
    /// The stored lines end up equal to document.Lines, and an empty Lines removes every stored
    /// line.
    /// </summary>
    public async Task SaveAsync(
        InventoryTransferDocument document,
        CancellationToken cancellationToken = default)
    {
        ValidateWarehouses(document.SourceWarehouseId, document.TargetWarehouseId);
        // Lines are grouped by ProductId with the default ordinal, case-sensitive string
        // comparison, so two lines for the same product are rejected even when their quantities
        // differ.
        if (document.Lines.GroupBy(line => line.ProductId).Any(group => group.Count() > 1))
            throw new InvalidOperationException("Один товар нельзя добавлять в перемещение несколько раз.");
        // Zero and negative quantities are both rejected.
        if (document.Lines.Any(line => line.Quantity <= 0))
            throw new InvalidOperationException("Количество перемещения должно быть больше нуля.");
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The header upsert, the line delete and the line inserts commit together. If anything
        // throws before CommitAsync, the transaction is disposed without a commit and rolls back.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On an existing id, idempotency_key and created_at are left out of the update list, so
        // they keep the values from the first insert.
        command.CommandText = """
INSERT INTO inventory_transfer(
    id, document_number, source_warehouse_id, target_warehouse_id, reason,
    status, idempotency_key, error_message, created_at, updated_at, posted_at)
VALUES(
    $id, $number, $source, $target, $reason,
    $status, $key, $error, $created, $updated, $posted)
ON CONFLICT(id) DO UPDATE SET
    document_number=excluded.document_number,
    source_warehouse_id=excluded.source_warehouse_id,
    target_warehouse_id=excluded.target_warehouse_id,
    reason=excluded.reason,
    status=excluded.status,
    error_message=excluded.error_message,
    updated_at=excluded.updated_at,
    posted_at=excluded.posted_at;
""";
        command.Parameters.AddWithValue("$id", document.Id);
        command.Parameters.AddWithValue("$number", document.Number);
        command.Parameters.AddWithValue("$source", document.SourceWarehouseId);
        command.Parameters.AddWithValue("$target", document.TargetWarehouseId);
        // A null Reason is written as SQL NULL, which ReadHeader turns back into null through
        // IsDBNull.
        command.Parameters.AddWithValue("$reason", (object?)document.Reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", document.Status);
        command.Parameters.AddWithValue("$key", document.IdempotencyKey);
        command.Parameters.AddWithValue("$error", (object?)document.ErrorMessage ?? DBNull.Value);
        // Times are written with SqliteValues.Time and read back with SqliteValues.ReadTime, so
        // the two helpers have to stay in the same format.
        command.Parameters.AddWithValue("$created", SqliteValues.Time(document.CreatedAt));
        command.Parameters.AddWithValue("$updated", SqliteValues.Time(document.UpdatedAt));
        command.Parameters.AddWithValue(
            "$posted",
            document.PostedAt is { } posted ? SqliteValues.Time(posted) : DBNull.Value);
        // The header is written first, so the parent row exists before any line row refers to it.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        // Old lines are deleted before the new ones go in, so lines removed from the document do
        // not survive a save.
        delete.CommandText = "DELETE FROM inventory_transfer_line WHERE transfer_id=$id;";
        delete.Parameters.AddWithValue("$id", document.Id);
        await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Lines are inserted in LineNumber order, and their numbers are stored as given without
        // renumbering.
        foreach (var line in document.Lines.OrderBy(line => line.LineNumber))
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO inventory_transfer_line(
    id, transfer_id, line_number, product_id, product_name, article, unit, quantity)
VALUES($id,$transfer,$line,$product,$name,$article,$unit,$quantity);
""";
            insert.Parameters.AddWithValue("$id", line.Id);
            insert.Parameters.AddWithValue("$transfer", document.Id);
            insert.Parameters.AddWithValue("$line", line.LineNumber);
            insert.Parameters.AddWithValue("$product", line.ProductId);
            insert.Parameters.AddWithValue("$name", line.ProductName);
            insert.Parameters.AddWithValue("$article", line.Article);
            insert.Parameters.AddWithValue("$unit", line.Unit);
            // GetAsync reads the quantity back as a string and parses it with
            // SqliteValues.ReadDecimal.
            insert.Parameters.AddWithValue("$quantity", SqliteValues.Decimal(line.Quantity));
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only headers are returned, each with empty Lines, newest created_at first and at most 500 of
    /// them. Callers need GetAsync to get the lines.
    /// </summary>
    public async Task<IReadOnlyList<InventoryTransferDocument>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, document_number, source_warehouse_id, target_warehouse_id, reason,
       status, idempotency_key, error_message, created_at, updated_at, posted_at
FROM inventory_transfer ORDER BY created_at DESC LIMIT 500;
""";
        var result = new List<InventoryTransferDocument>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(ReadHeader(reader, Array.Empty<InventoryTransferLine>()));
        return result;
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public async Task<InventoryTransferDocument?> GetAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        InventoryTransferDocument? document;
        // The header command sits in its own block, so its reader is disposed before the lines
        // query runs on the same connection.
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT id, document_number, source_warehouse_id, target_warehouse_id, reason,
       status, idempotency_key, error_message, created_at, updated_at, posted_at
FROM inventory_transfer WHERE id=$id;
""";
            command.Parameters.AddWithValue("$id", id);
            await using var headerReader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            document = await headerReader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? ReadHeader(headerReader, Array.Empty<InventoryTransferLine>())
                : null;
        }

        if (document is null)
            return null;

        await using var lines = connection.CreateCommand();
        lines.CommandText = """
SELECT id, product_id, product_name, COALESCE(article,''), unit, quantity, line_number
FROM inventory_transfer_line WHERE transfer_id=$id ORDER BY line_number;
""";
        lines.Parameters.AddWithValue("$id", id);
        var content = new List<InventoryTransferLine>();
        await using var reader = await lines.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            content.Add(new InventoryTransferLine(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                SqliteValues.ReadDecimal(reader.GetString(5)),
                reader.GetInt32(6)));
        }
        // Returns a copy of the header with the loaded lines put in place of the empty list.
        return document with { Lines = content };
    }

    /// <summary>
    /// Runs as a single UPDATE with no transaction and no check of the status value. An unknown id
    /// changes no rows and raises no error. Passing a null error clears any stored message.
    /// </summary>
    public async Task SetStatusAsync(
        string id,
        string status,
        string? error = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE inventory_transfer
SET status=$status, error_message=$error, updated_at=$updated,
    posted_at=CASE WHEN $status='posted' THEN $updated ELSE posted_at END
WHERE id=$id;
""";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated", SqliteValues.Time(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads by column position 0–10, so both header SELECTs must keep this exact column order.
    /// </summary>
    private static InventoryTransferDocument ReadHeader(
        SqliteDataReader reader,
        IReadOnlyList<InventoryTransferLine> lines)
    {
        return new InventoryTransferDocument(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            SqliteValues.ReadTime(reader.GetString(8)),
            SqliteValues.ReadTime(reader.GetString(9)),
            reader.IsDBNull(10) ? null : SqliteValues.ReadTime(reader.GetString(10)),
            lines);
    }

    /// <summary>
    /// Null, empty or whitespace ids throw an ArgumentException. The equality check ignores case,
    /// so "WH1" and "wh1" count as the same warehouse.
    /// </summary>
    private static void ValidateWarehouses(string source, string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Склад отправитель и склад получатель должны отличаться.");
    }
}
