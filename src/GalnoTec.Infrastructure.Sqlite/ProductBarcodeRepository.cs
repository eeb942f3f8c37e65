/*
 * Keeps the local SQLite product_barcode table and queues each local barcode edit in the sync
 * outbox. The public readers open their own connection from the factory. ReplaceLocalAsync first
 * validates a product's whole barcode set. Then, in one transaction, it deletes rows that were
 * dropped, deactivates the rest, upserts each submitted row and enqueues a delete, update or
 * create operation for each, so the table and the outbox commit or roll back together.
 * UpsertFromSyncAsync applies one incoming sync item on a connection and transaction the caller
 * supplies, and enqueues nothing.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.Json;
using GalnoTec.Sync;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>Stores local product barcodes together with their package quantities.</summary>
public sealed class ProductBarcodeRepository
{
    /// <summary>
    /// Web defaults give camelCase property names in outbox payloads, the same names
    /// UpsertFromSyncAsync reads back (id, productId, barcode and so on).
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LocalDatabaseConnectionFactory factory;

    public ProductBarcodeRepository(LocalDatabaseConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// Returns every row of one product, active or inactive, primary first and then by barcode
    /// text. Flags are stored as integers where any nonzero value means true, and package_quantity
    /// is read as text through SqliteValues.ReadDecimal.
    /// </summary>
    public async Task<IReadOnlyList<ProductBarcodeRecord>> ListForProductAsync(Guid productId, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id,product_id,barcode,is_primary,is_active,package_quantity
FROM product_barcode WHERE product_id=$product ORDER BY is_primary DESC,barcode;
""";
        command.Parameters.AddWithValue("$product", productId.ToString("D"));
        var result = new List<ProductBarcodeRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetInt64(3) != 0, reader.GetInt64(4) != 0, SqliteValues.ReadDecimal(reader.GetString(5))));
        return result;
    }

    /// <summary>
    /// Returns active rows across all products, grouped by product id with each product's primary
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<ProductBarcodeRecord>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id,product_id,barcode,is_primary,is_active,package_quantity
FROM product_barcode
WHERE is_active=1
ORDER BY product_id,is_primary DESC,barcode;
""";
        var result = new List<ProductBarcodeRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                reader.GetString(2),
                reader.GetInt64(3) != 0,
                reader.GetInt64(4) != 0,
                SqliteValues.ReadDecimal(reader.GetString(5))));
        return result;
    }

    /// <summary>
    /// The values list is the complete desired set for the product: any existing row whose Id is
    /// not in it is deleted. All validation runs before a connection is opened, so a rejected set
    /// touches nothing.
    /// </summary>
    public async Task ReplaceLocalAsync(Guid productId, string organizationId,
        IReadOnlyList<ProductBarcodeRecord> values, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        // Barcodes are normalized before the checks, so " 12 34 " and "1234" count as the same
        // barcode, and an all-whitespace barcode becomes empty.
        var normalized = values.Select(value => value with
        {
            Barcode = Normalize(value.Barcode),
        }).ToArray();
        // An empty barcode, or a quantity of zero or below, rejects the whole set.
        if (normalized.Any(value => value.Barcode.Length == 0 || value.PackageQuantity <= 0))
            throw new InvalidOperationException("Штрихкод и количество в упаковке должны быть заполнены.");
        // Duplicates are counted only among active entries, so an active "ABC" next to an inactive
        // "ABC" passes.
        if (normalized.Where(value => value.IsActive).GroupBy(value => value.Barcode,
            StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new InvalidOperationException("Один штрихкод нельзя добавить дважды.");
        // Inactive primaries are not counted. No active primary, or two of them, both throw.
        if (normalized.Count(value => value.IsActive && value.IsPrimary) != 1)
            throw new InvalidOperationException("Должен быть ровно один активный основной штрихкод.");
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The cast is needed because the private helpers take SqliteTransaction.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Reads through the transaction-bound overload, so the delete and update decisions use the
        // same state the writes will change.
        var existing = await ListForProductAsync(connection, transaction, productId, cancellationToken).ConfigureAwait(false);
        var retained = normalized.Select(value => value.Id).ToHashSet();
        // The comparison is by Id only: a submitted row with a new Id and an old barcode is a
        // create, and the old row is deleted.
        foreach (var removed in existing.Where(value => !retained.Contains(value.Id)))
        {
            await DeleteAsync(connection, transaction, removed.Id, cancellationToken).ConfigureAwait(false);
            // A delete payload carries the last stored values with IsActive forced to false.
            await EnqueueAsync(connection, transaction, organizationId, removed with { IsActive = false },
                "delete", cancellationToken).ConfigureAwait(false);
        }
        // The unique indexes cover active rows only and are checked row by row, so the product's
        // rows are set inactive first and each upsert restores its own state: a primary moved to
        // an earlier row or barcodes swapped between rows never collide halfway.
        await using (var release = connection.CreateCommand())
        {
            release.Transaction = transaction;
            release.CommandText = "UPDATE product_barcode SET is_active=0 WHERE product_id=$product;";
            release.Parameters.AddWithValue("$product", productId.ToString("D"));
            await release.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        foreach (var value in normalized)
        {
            await UpsertAsync(connection, transaction, value, cancellationToken).ConfigureAwait(false);
            // The action is "update" when the Id was already stored for this product and "create"
            // otherwise.
            await EnqueueAsync(connection, transaction, organizationId, value,
                existing.Any(old => old.Id == value.Id) ? "update" : "create", cancellationToken).ConfigureAwait(false);
        }
        // If any earlier step throws, the await using disposes the transaction without committing,
        // which rolls back the deletes, upserts and outbox rows together.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Items whose id or productId is missing or not a GUID are skipped silently. A deleted item is
    /// removed by id whatever its other fields hold.
    /// </summary>
    internal static async Task UpsertFromSyncAsync(SqliteConnection connection,
        SqliteTransaction transaction, JsonElement value, bool deleted, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(Text(value, "id"), out var id) || !Guid.TryParse(Text(value, "productId"), out var productId))
            return;
        if (deleted)
        {
            await DeleteAsync(connection, transaction, id, cancellationToken).ConfigureAwait(false);
            return;
        }
        var barcode = Normalize(Text(value, "barcode"));
        // A barcode that is empty after normalizing skips the item rather than failing the sync.
        if (barcode.Length == 0)
            return;
        // A missing isActive counts as active, but an isActive that is present and not true counts
        // as inactive. The quantity is looked up under packageQuantity, then factor, then
        // quantity.
        var record = new ProductBarcodeRecord(
            id,
            productId,
            barcode,
            Boolean(value, "isPrimary"),
            !value.TryGetProperty("isActive", out _) || Boolean(value, "isActive"),
            Decimal(value, "packageQuantity", "factor", "quantity"));
        // Unlike the local path, a quantity of zero or below is replaced with 1 instead of being
        // rejected. The duplicate and one-primary checks are not applied here.
        if (record.PackageQuantity <= 0)
            record = record with { PackageQuantity = 1m };
        await UpsertAsync(connection, transaction, record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every whitespace character, not just the ends, then upper-cases with the invariant
    /// culture; for example " ab 12\tc " becomes "AB12C", and null becomes an empty string.
    /// </summary>
    public static string Normalize(string value) =>
        new string((value ?? string.Empty).Trim().Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Same query as the public reader, but it runs on the caller's connection and transaction and
    /// returns rows unordered.
    /// </summary>
    private static async Task<IReadOnlyList<ProductBarcodeRecord>> ListForProductAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid productId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT id,product_id,barcode,is_primary,is_active,package_quantity
FROM product_barcode WHERE product_id=$product;
""";
        command.Parameters.AddWithValue("$product", productId.ToString("D"));
        var result = new List<ProductBarcodeRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetInt64(3) != 0, reader.GetInt64(4) != 0, SqliteValues.ReadDecimal(reader.GetString(5))));
        return result;
    }

    /// <summary>
    /// Inserts the row, or overwrites every column on an id conflict, so the is_active value from
    /// the record replaces the 0 set by the release step. barcode_normalized is recomputed, and
    /// updated_at is always the local UTC time.
    /// </summary>
    private static async Task UpsertAsync(SqliteConnection connection, SqliteTransaction transaction,
        ProductBarcodeRecord value, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO product_barcode(
    id,product_id,barcode,barcode_normalized,is_primary,is_active,package_quantity,updated_at)
VALUES($id,$product,$barcode,$normalized,$primary,$active,$quantity,$updated)
ON CONFLICT(id) DO UPDATE SET
    product_id=excluded.product_id,barcode=excluded.barcode,
    barcode_normalized=excluded.barcode_normalized,is_primary=excluded.is_primary,
    is_active=excluded.is_active,package_quantity=excluded.package_quantity,
    updated_at=excluded.updated_at;
""";
        command.Parameters.AddWithValue("$id", value.Id.ToString("D"));
        command.Parameters.AddWithValue("$product", value.ProductId.ToString("D"));
        command.Parameters.AddWithValue("$barcode", value.Barcode);
        command.Parameters.AddWithValue("$normalized", Normalize(value.Barcode));
        command.Parameters.AddWithValue("$primary", value.IsPrimary ? 1 : 0);
        command.Parameters.AddWithValue("$active", value.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$quantity", SqliteValues.Decimal(value.PackageQuantity));
        command.Parameters.AddWithValue("$updated", SqliteValues.Time(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and does not throw.
    /// </summary>
    private static async Task DeleteAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid id, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM product_barcode WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnqueueAsync(SqliteConnection connection, SqliteTransaction transaction,
        string organizationId, ProductBarcodeRecord value, string action, CancellationToken cancellationToken)
    {
        // clientUpdatedAt is taken at enqueue time, so it can differ slightly from the updated_at
        // written by UpsertAsync.
        var payload = JsonSerializer.Serialize(new
        {
            id = value.Id,
            organizationId,
            productId = value.ProductId,
            barcode = value.Barcode,
            isPrimary = value.IsPrimary,
            isActive = value.IsActive,
            packageQuantity = value.PackageQuantity,
            clientUpdatedAt = DateTimeOffset.UtcNow,
        }, JsonOptions);
        // The last string combines the action, the barcode id and a fresh GUID, so two enqueues
        // for the same barcode never share that value.
        var operation = OutboxOperation.Create("productBarcodes", action, value.Id.ToString("D"),
            $"product:{value.ProductId:D}", payload, $"productBarcode:{action}:{value.Id:D}:{Guid.NewGuid():N}", null);
        await AtomicOutboxWriter.EnqueueAsync(connection, transaction, operation, 45, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a missing property or JSON null. Otherwise it returns the element's text,
    /// so a number comes back as its raw digits.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var raw) && raw.ValueKind != JsonValueKind.Null ? raw.ToString() : null;

    /// <summary>
    /// True only for JSON true or a string that bool.TryParse accepts as true, such as "true" or
    /// "True"; the number 1 gives false.
    /// </summary>
    private static bool Boolean(JsonElement value, string name) =>
        value.TryGetProperty(name, out var raw) && (raw.ValueKind == JsonValueKind.True ||
            raw.ValueKind == JsonValueKind.String && bool.TryParse(raw.GetString(), out var parsed) && parsed);

    /// <summary>
    /// The first listed name that is present and parses wins. A name that is present but cannot be
    /// parsed falls through to the next one, and 1 is the result when none parse. For example
    /// {"factor":"2.5"} skips the missing packageQuantity and parses the string to 2.5.
    /// </summary>
    private static decimal Decimal(JsonElement value, params string[] names)
    {
        foreach (var name in names)
            if (value.TryGetProperty(name, out var raw))
            {
                if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDecimal(out var number)) return number;
                // NumberStyles.Number allows signs, a decimal point and thousands separators but
                // not exponents, so "1e3" fails here.
                if (decimal.TryParse(raw.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                    return number;
            }
        return 1m;
    }
}
