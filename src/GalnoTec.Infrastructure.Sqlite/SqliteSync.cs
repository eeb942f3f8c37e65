/*
 * Connects the sync engine to a local SQLite database. It saves the sync cursor for each scope,
 * hands pending outbox operations out as wire operations and records their results, and applies
 * server bootstrap pages and incremental changes locally. SqliteOutboxSource reclaims expired
 * in-flight rows, marks each row it returns as in flight, and later acknowledges or fails each one
 * by its GUID. SqliteSyncDataSink caches every incoming record and projects products, warehouse
 * stocks and barcodes into their own tables. It then hands records to SyncDocumentMaterializer,
 * using one transaction per page or batch. The typed product row is left alone while the outbox
 * still holds unsent work for that product.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using GalnoTec.Contracts;
using GalnoTec.Domain;
using GalnoTec.Sync;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Keeps the whole cursor state as JSON in one sync_state row keyed by scope, so stores built with
/// different scope strings can share the table without overwriting each other.
/// </summary>
public sealed class SqliteSyncCursorStore : ISyncCursorStore
{
    private readonly LocalDatabaseConnectionFactory factory;
    private readonly string scope;
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; LoadAsync and SaveAsync
    /// share this instance so the JSON round-trips with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    public SqliteSyncCursorStore(LocalDatabaseConnectionFactory factory, string scope = "desktop-v1")
    {
        this.factory = factory;
        this.scope = scope;
    }

    /// <summary>
    /// Returns a default state (null, false and zero fields) when no row exists, when the column is
    /// not text (such as NULL), or when the stored JSON is the literal null. Malformed JSON is not
    /// caught, so the JsonException reaches the caller.
    /// </summary>
    public async Task<SyncCursorState> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_cursor FROM sync_state WHERE scope = $scope;";
        command.Parameters.AddWithValue("$scope", scope);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is string json
            ? JsonSerializer.Deserialize<SyncCursorState>(json, JsonOptions) ??
              new SyncCursorState(null, null, null, false, null, false, 0, null)
            : new SyncCursorState(null, null, null, false, null, false, 0, null);
    }

    /// <summary>
    /// Upserts the scope's row and copies LastSyncedAt into its own column beside the JSON, or NULL
    /// when it has no value.
    /// </summary>
    public async Task SaveAsync(
        SyncCursorState state,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // SQLite accepts this ON CONFLICT target only if scope carries a unique or primary key
        // constraint in sync_state.
        command.CommandText =
            """
            INSERT INTO sync_state(scope, last_cursor, last_synced_at)
            VALUES ($scope, $state, $syncedAt)
            ON CONFLICT(scope) DO UPDATE SET
                last_cursor = excluded.last_cursor,
                last_synced_at = excluded.last_synced_at;
            """;
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue(
            "$state",
            JsonSerializer.Serialize(state, JsonOptions));
        command.Parameters.AddWithValue(
            "$syncedAt",
            state.LastSyncedAt.HasValue ? SqliteValues.Time(state.LastSyncedAt.Value) : DBNull.Value);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

public sealed class SqliteOutboxSource : IOutboxSource
{
    private readonly OutboxRepository repository;

    public SqliteOutboxSource(OutboxRepository repository)
    {
        this.repository = repository;
    }

    /// <summary>
    /// Reclaims first, so rows whose in-flight lease has expired can be dispatched again in this
    /// same call. The limit is clamped, so 0 becomes 1 and 10000 becomes 500. Each row is marked in
    /// flight before it is mapped, so if mapping a later row throws, the earlier rows stay in
    /// flight until they are reclaimed.
    /// </summary>
    public async Task<IReadOnlyList<SyncOperationV1>> GetPendingAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // One timestamp serves both the reclaim and the dispatch query, so both judge expiry and
        // backoff against the same instant.
        var now = DateTimeOffset.UtcNow;
        await repository.ReclaimExpiredInFlightAsync(now, cancellationToken).ConfigureAwait(false);
        var rows = await repository.GetDispatchableAsync(now, Math.Clamp(limit, 1, 500), cancellationToken)
            .ConfigureAwait(false);

        var result = new List<SyncOperationV1>(rows.Count);
        foreach (var operation in rows)
        {
            await repository.MarkInFlightAsync(operation.OperationId, cancellationToken)
                .ConfigureAwait(false);

            // Format "D" gives the hyphenated GUID text that ApplyResultsAsync later parses back
            // with Guid.TryParse.
            result.Add(new SyncOperationV1(
                operation.OperationId.ToString("D"),
                operation.Table,
                ParseOperation(operation.Action),
                EnsureEntityId(operation.PayloadJson, operation.EntityId),
                operation.CreatedAt,
                operation.BusinessKey));
        }

        return result;
    }

    /// <summary>
    /// Results whose id does not parse as a GUID are skipped without error. Successes are
    /// acknowledged. Failures go to backoff, with the error code preferred over the free-text error
    /// as the stored message.
    /// </summary>
    public async Task ApplyResultsAsync(
        IReadOnlyList<SyncOperationResultV1> results,
        CancellationToken cancellationToken = default)
    {
        foreach (var result in results)
        {
            if (!Guid.TryParse(result.OperationId, out var operationId))
            {
                continue;
            }

            if (result.Success)
            {
                await repository.MarkAcknowledgedAsync(operationId, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await repository.MarkFailedWithBackoffAsync(
                        operationId,
                        errorMessage: result.ErrorCode ?? result.Error,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Matching is case-insensitive, so "Update" and "update" both map to Update. Any other action
    /// throws, and that exception stops GetPendingAsync.
    /// </summary>
    private static SyncOperationKind ParseOperation(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "create" => SyncOperationKind.Create,
            "update" => SyncOperationKind.Update,
            "delete" => SyncOperationKind.Delete,
            _ => throw new InvalidOperationException($"Unsupported sync operation '{value}'.")
        };
    }

    /// <summary>
    /// The payload must be a JSON object. If it already has an "id" property, it is returned as is,
    /// whatever that property's value. Otherwise its properties are copied into a dictionary and
    /// entityId is added as a string "id": {"name":"Milk"} with entityId "abc" yields an object
    /// holding both name and id "abc". A payload with duplicate property names makes ToDictionary
    /// throw.
    /// </summary>
    private static JsonElement EnsureEntityId(string payloadJson, string entityId)
    {
        using var document = JsonDocument.Parse(payloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Sync payload must be a JSON object.");
        }

        if (document.RootElement.TryGetProperty("id", out _))
        {
            // Clone is required because elements of a JsonDocument become invalid once the using
            // block disposes the document.
            return document.RootElement.Clone();
        }

        var values = document.RootElement.EnumerateObject()
            .ToDictionary(property => property.Name, property => property.Value.Clone());
        values["id"] = JsonSerializer.SerializeToElement(entityId);
        return JsonSerializer.SerializeToElement(values);
    }
}

public sealed class SqliteSyncDataSink : ISyncDataSink
{
    private readonly LocalDatabaseConnectionFactory factory;

    public SqliteSyncDataSink(LocalDatabaseConnectionFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// Runs two passes inside one transaction. The first pass caches each record and updates the
    /// typed product, stock and barcode tables. The second pass feeds every record across all
    /// tables to the materializer in ProjectionPriority order: document headers (10), then their
    /// lines (20), then status history (30), then movements, shifts and reports (40), then
    /// everything else (100). If anything throws before the commit, disposing the uncommitted
    /// transaction rolls the whole page back.
    /// </summary>
    public async Task ApplyBootstrapPageAsync(
        IReadOnlyDictionary<string, JsonElement[]> data,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var (table, records) in data)
        {
            foreach (var record in records)
            {
                await UpsertCacheAsync(
                        connection,
                        transaction,
                        table,
                        record,
                        deleted: false,
                        cancellationToken)
                    .ConfigureAwait(false);

                // A products record that fails TryMapProduct (no GUID id or a blank name) is still
                // cached but gets no typed row.
                if (table.Equals("products", StringComparison.OrdinalIgnoreCase) &&
                    TryMapProduct(record, out var product))
                {
                    // Skips the typed upsert while the outbox holds unsent work for this product,
                    // so the server copy does not replace a local edit that has not been pushed
                    // yet.
                    if (!await HasPendingProductMutationAsync(
                                connection,
                                transaction,
                                product.Id,
                                cancellationToken)
                            .ConfigureAwait(false))
                    {
                        await ProductRepository.UpsertAsync(
                                connection,
                                transaction,
                                product,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                else if (table.Equals("warehouseStocks", StringComparison.OrdinalIgnoreCase))
                {
                    await UpsertWarehouseStockAsync(
                            connection,
                            transaction,
                            record,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                else if (table.Equals("productBarcodes", StringComparison.OrdinalIgnoreCase))
                {
                    await ProductBarcodeRepository.UpsertFromSyncAsync(
                            connection,
                            transaction,
                            record,
                            deleted: false,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        // LINQ OrderBy is stable, so records with equal priority keep their page order, tables as
        // enumerated and records in array order.
        foreach (var (table, record) in data
            .SelectMany(pair => pair.Value.Select(record => (pair.Key, record)))
            .OrderBy(entry => ProjectionPriority(entry.Key)))
        {
            await SyncDocumentMaterializer.ApplyAsync(
                    connection,
                    transaction,
                    table,
                    record,
                    deleted: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes whose data has no id are grouped under the change object itself instead of an id, so
    /// they are never merged with changes that carry an id. The table part of the key is
    /// case-sensitive. ChangeProjectionPriority places every non-delete before every delete.
    /// </summary>
    public async Task ApplyChangesAsync(
        IReadOnlyList<SyncChangeV1> changes,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only the last change of each entity in the batch is applied, so a delete followed by a
        // re-create or update keeps the entity although the sort below moves deletes last.
        foreach (var change in changes
            .GroupBy(change => (change.Table, (object?)GetString(change.Data, "id") ?? change))
            .Select(group => group.Last())
            .OrderBy(ChangeProjectionPriority))
        {
            var deleted = change.Deleted ||
                          change.Action.Equals("delete", StringComparison.OrdinalIgnoreCase);

            // Deletes are cached too: the row stays in sync_entity_cache with deleted set to 1 and
            // the delete's payload, rather than being removed.
            await UpsertCacheAsync(
                    connection,
                    transaction,
                    change.Table,
                    change.Data,
                    deleted,
                    cancellationToken)
                .ConfigureAwait(false);

            // A deleted product whose id is not a GUID matches none of the branches below, so only
            // the cache and the materializer see it.
            if (!deleted &&
                change.Table.Equals("products", StringComparison.OrdinalIgnoreCase) &&
                TryMapProduct(change.Data, out var product))
            {
                if (!await HasPendingProductMutationAsync(
                            connection,
                            transaction,
                            product.Id,
                            cancellationToken)
                        .ConfigureAwait(false))
                {
                    await ProductRepository.UpsertAsync(
                            connection,
                            transaction,
                            product,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            else if (deleted &&
                     change.Table.Equals("products", StringComparison.OrdinalIgnoreCase) &&
                     Guid.TryParse(GetString(change.Data, "id"), out var deletedProductId))
            {
                if (!await HasPendingProductMutationAsync(
                            connection,
                            transaction,
                            deletedProductId,
                            cancellationToken)
                        .ConfigureAwait(false))
                {
                    await ProductRepository.DeleteAsync(
                            connection,
                            transaction,
                            deletedProductId,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            else if (!deleted && change.Table.Equals("warehouseStocks", StringComparison.OrdinalIgnoreCase))
            {
                await UpsertWarehouseStockAsync(
                        connection,
                        transaction,
                        change.Data,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (deleted && change.Table.Equals("warehouseStocks", StringComparison.OrdinalIgnoreCase))
            {
                // Deletes by the id column, while the upsert matches rows on warehouse and product
                // and overwrites id. The stored id is therefore whichever id was last upserted for
                // that pair.
                await DeleteWarehouseStockAsync(
                        connection,
                        transaction,
                        GetString(change.Data, "id"),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (change.Table.Equals("productBarcodes", StringComparison.OrdinalIgnoreCase))
            {
                await ProductBarcodeRepository.UpsertFromSyncAsync(
                        connection,
                        transaction,
                        change.Data,
                        deleted,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await SyncDocumentMaterializer.ApplyAsync(
                    connection,
                    transaction,
                    change.Table,
                    change.Data,
                    deleted,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports true when an outbox row for this product is in state Pending, Failed, InFlight or
    /// Blocked; rows in any other state do not block projection. Table name and entity id are
    /// compared with NOCASE, so an id stored in upper case still matches the lowercase "D" text.
    /// The query runs inside the caller's transaction, and EXISTS yields 0 or 1, which is read back
    /// as a long.
    /// </summary>
    private static async Task<bool> HasPendingProductMutationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid productId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT EXISTS(
                SELECT 1
                FROM outbox_operation
                WHERE table_name = 'products' COLLATE NOCASE
                  AND entity_id = $entityId COLLATE NOCASE
                  AND state IN ('Pending', 'Failed', 'InFlight', 'Blocked')
            );
            """;
        command.Parameters.AddWithValue("$entityId", productId.ToString("D"));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value) != 0;
    }

    /// <summary>
    /// Skips records whose "id" is missing, null or blank. Ids are taken through ToString, so a
    /// numeric id 42 is stored as "42". The hash is uppercase hex SHA-256 of the raw JSON text, so
    /// two payloads that differ only in whitespace get different hashes. updated_at records when
    /// this device applied the record, not the server's time.
    /// </summary>
    private static async Task UpsertCacheAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        JsonElement record,
        bool deleted,
        CancellationToken cancellationToken)
    {
        var id = GetString(record, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        var payload = record.GetRawText();
        var hash = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO sync_entity_cache(
                table_name, entity_id, payload_json, payload_hash, deleted, updated_at)
            VALUES ($table, $id, $payload, $hash, $deleted, $updatedAt)
            ON CONFLICT(table_name, entity_id) DO UPDATE SET
                payload_json = excluded.payload_json,
                payload_hash = excluded.payload_hash,
                deleted = excluded.deleted,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$payload", payload);
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$deleted", deleted ? 1 : 0);
        command.Parameters.AddWithValue("$updatedAt", SqliteValues.Time(DateTimeOffset.UtcNow));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires a GUID id and a non-blank name, or returns false with a null product. Each field
    /// tries several source names in order. The article falls back to sku and then to the first
    /// eight characters of the id text, so "3f2a9c1e-0000-..." yields "3f2a9c1e". The unit falls
    /// back to a fixed literal, and the price always uses currency KZT. Missing numbers become 0.
    /// isActive is true when the property is absent; when present, only JSON true or a string that
    /// parses as true counts, so "isActive": null gives false.
    /// </summary>
    private static bool TryMapProduct(JsonElement record, out Product product)
    {
        product = null!;

        var idText = GetString(record, "id");
        if (!Guid.TryParse(idText, out var id))
        {
            return false;
        }

        var name = GetString(record, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        product = new Product(
            id,
            article: GetString(record, "article") ??
                     GetString(record, "sku") ??
                     idText[..Math.Min(8, idText.Length)],
            name: name,
            barcode: GetString(record, "barcode") ?? string.Empty,
            unit: GetString(record, "unit") ?? GetString(record, "unitName") ?? "шт",
            price: new Money(
                GetDecimal(record, "sellingPrice", "retailPrice", "price"),
                "KZT"),
            availableQuantity: GetDecimal(record, "availableQuantity", "quantity", "stock"),
            isWeighted: GetBoolean(record, "isWeighted"),
            nktCode: GetString(record, "nktCode") ?? GetString(record, "ntin") ?? GetString(record, "kztin"),
            markingRequired: GetBoolean(record, "markingRequired"),
            costPrice: GetDecimal(record, "purchasePrice", "costPrice"),
            minimumStock: GetDecimal(record, "minStock", "minimumStock"),
            categoryId: GetString(record, "groupId") ?? GetString(record, "categoryId"),
            categoryName: GetString(record, "groupName") ?? GetString(record, "categoryName"),
            taxRate: GetDecimal(record, "taxRate"),
            defaultSupplierId: GetString(record, "supplierId") ?? GetString(record, "defaultSupplierId"),
            defaultSupplierName: GetString(record, "supplierName"),
            isActive: !record.TryGetProperty("isActive", out var active) || GetBoolean(record, "isActive"),
            markingCategoryId: GetNullableInt(record, "markingCategoryId"),
            markingCategoryName: GetString(record, "markingCategoryName"));

        return true;
    }

    /// <summary>
    /// Does nothing unless id, warehouse (falling back to storeId) and productId are all non-blank.
    /// Rows are matched on warehouse and product, not on id.
    /// </summary>
    private static async Task UpsertWarehouseStockAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        JsonElement record,
        CancellationToken cancellationToken)
    {
        var id = GetString(record, "id");
        var warehouseId = GetString(record, "warehouseId") ?? GetString(record, "storeId");
        var productId = GetString(record, "productId");
        if (string.IsNullOrWhiteSpace(id) ||
            string.IsNullOrWhiteSpace(warehouseId) ||
            string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        var quantity = GetDecimal(record, "quantity", "qty", "stock");
        var reserved = GetDecimal(record, "reservedQuantity", "reserved");
        // A present availableQuantity wins, even one that parses to 0. Otherwise available is
        // quantity minus reserved, so quantity 10 and reserved 3 give 7.
        var available = record.TryGetProperty("availableQuantity", out _)
            ? GetDecimal(record, "availableQuantity")
            : quantity - reserved;
        // The server's updatedAt text is stored unchanged; only when it is missing is the current
        // UTC time formatted.
        var updated = GetString(record, "updatedAt") ?? SqliteValues.Time(DateTimeOffset.UtcNow);
        var lastMovement = GetString(record, "lastMovementAt");

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO warehouse_stock(
                id, warehouse_id, product_id, quantity, reserved_quantity,
                available_quantity, last_movement_at, updated_at)
            VALUES(
                $id, $warehouse, $product, $quantity, $reserved,
                $available, $lastMovement, $updated)
            ON CONFLICT(warehouse_id, product_id) DO UPDATE SET
                id = excluded.id,
                quantity = excluded.quantity,
                reserved_quantity = excluded.reserved_quantity,
                available_quantity = excluded.available_quantity,
                last_movement_at = excluded.last_movement_at,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$warehouse", warehouseId);
        command.Parameters.AddWithValue("$product", productId);
        command.Parameters.AddWithValue("$quantity", SqliteValues.Decimal(quantity));
        command.Parameters.AddWithValue("$reserved", SqliteValues.Decimal(reserved));
        command.Parameters.AddWithValue("$available", SqliteValues.Decimal(available));
        // A missing lastMovementAt is written as SQL NULL.
        command.Parameters.AddWithValue("$lastMovement", lastMovement is null ? DBNull.Value : lastMovement);
        command.Parameters.AddWithValue("$updated", updated);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task DeleteWarehouseStockAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string? id,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM warehouse_stock WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a JSON null. String values come
    /// back without quotes and numbers as their JSON text.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ToString();
    }

    /// <summary>
    /// The first named property that yields a decimal wins. A property that is present but cannot
    /// be read, such as null or "abc", is skipped and the next name is tried; if none works the
    /// result is 0. Strings are parsed with the invariant culture and NumberStyles.Number, so
    /// "1,234.50" gives 1234.50. TryGetProperty throws when the element is not an object.
    /// </summary>
    private static decimal GetDecimal(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var exact))
            {
                return exact;
            }

            if (decimal.TryParse(
                    value.ToString(),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var parsed))
            {
                return parsed;
            }
        }

        return 0m;
    }

    /// <summary>
    /// True only for JSON true or a string that bool.TryParse reads as true, which is
    /// case-insensitive. Numbers such as 1, and any other value, give false.
    /// </summary>
    private static bool GetBoolean(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) &&
               (value.ValueKind == JsonValueKind.True ||
                (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed));
    }

    /// <summary>
    /// Returns null for a missing or null property and for values that are not whole numbers within
    /// int range, such as 3.5. Numeric strings like "12" are parsed.
    /// </summary>
    private static int? GetNullableInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var exact))
        {
            return exact;
        }

        return int.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Table names are matched case-sensitively here, unlike the case-insensitive checks elsewhere;
    /// a name that differs only in case gets the default 100.
    /// </summary>
    private static int ProjectionPriority(string table)
    {
        return table switch
        {
            "receiptDocuments" or "revisionSessions" or "salesDocuments" => 10,
            "receiptDocumentItems" or "revisionLines" or "salesDocumentItems" => 20,
            "salesDocumentStatusHistory" => 30,
            "stockMovements" or "workShifts" or "cashierShiftReports" => 40,
            _ => 100
        };
    }

    /// <summary>
    /// Deletes are mapped to 2000 minus the priority, which puts them after every upsert and
    /// reverses their order. A salesDocumentItems delete scores 1980 and runs before a
    /// salesDocuments delete at 1990, so lines are removed before their headers.
    /// </summary>
    private static int ChangeProjectionPriority(SyncChangeV1 change)
    {
        var deleted = change.Deleted ||
                      change.Action.Equals("delete", StringComparison.OrdinalIgnoreCase);
        var priority = ProjectionPriority(change.Table);
        return deleted ? 2000 - priority : priority;
    }
}
