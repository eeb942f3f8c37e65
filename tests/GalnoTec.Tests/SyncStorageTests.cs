/*
 * Checks the SQLite sync storage against a fresh migrated database per test. The data sink writes
 * bootstrap pages and pulled changes into local tables and sync_entity_cache. The outbox source
 * leases, acknowledges and backs off queued local operations. The cursor store keeps state per
 * scope. Results are read back with raw SQL through ScalarAsync. SalePage and Json are internal so
 * other tests can reuse the same server-shaped data.
 */
using System.Text.Json;
using GalnoTec.Contracts;
using GalnoTec.Infrastructure.Sqlite;
using GalnoTec.Sync;

namespace GalnoTec.Tests;

public class SyncStorageTests
{
    /// <summary>
    /// The product, sale line and stock row all carry this one id so they link up. Being static, it
    /// stays the same for every test in the run.
    /// </summary>
    internal static readonly string ProductId = Guid.NewGuid().ToString("D");

    /// <summary>A posted sale of 3 kg of flour for 1120 with 12% VAT, as the server sends it.</summary>
    internal static Dictionary<string, JsonElement[]> SalePage(string status = "posted")
    {
        // The "O" round-trip format keeps the offset and full precision in the date strings.
        var now = DateTimeOffset.UtcNow.ToString("O");
        // A stock of 10 with 3 reserved is what yields the available quantity of 7 checked below.
        return new()
        {
            // Lines arrive before their document; the sink orders them.
            ["salesDocumentItems"] = [Json(new { id = "sdl-1", documentId = "sd-1", lineNumber = 1, itemType = "product", productId = ProductId, name = "Мука", unit = "кг", quantity = 3, price = 373.33m, lineAmount = 1120, taxRate = 12 })],
            ["salesDocuments"] = [Json(new { id = "sd-1", documentNumber = "РН-1", documentDate = now, documentType = "sale", status, warehouseId = "wh-1", customerId = "c-1", totalAmount = 1120, createdAt = now, updatedAt = now, counterpartySnapshot = new { legalName = "ТОО Покупатель", bin = "123456789012" } })],
            ["products"] = [Json(new { id = ProductId, article = "A-1", name = "Мука", unit = "кг", sellingPrice = 400, quantity = 10, isWeighted = true })],
            ["warehouseStocks"] = [Json(new { id = "ws-1", warehouseId = "wh-1", productId = ProductId, quantity = 10, reservedQuantity = 3 })]
        };
    }

    /// <summary>
    /// Serializes with default options, so property names stay exactly as written in the anonymous
    /// objects.
    /// </summary>
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task Bootstrap_page_materializes_documents_products_and_stock()
    {
        var factory = await TestDatabase.CreateAsync();

        await new SqliteSyncDataSink(factory).ApplyBootstrapPageAsync(SalePage());

        // SQLite's || joins several columns into one string, so one assertion checks them all.
        Assert.Equal("РН-1|posted|1120", await factory.ScalarAsync("SELECT document_number || '|' || status || '|' || total_amount FROM sales_document WHERE id = 'sd-1';"));
        Assert.Equal("Мука|3|1120", await factory.ScalarAsync("SELECT name || '|' || quantity || '|' || line_amount FROM sales_document_line WHERE document_id = 'sd-1';"));
        // isWeighted true is stored as the integer 1.
        Assert.Equal("Мука|400|1", await factory.ScalarAsync("SELECT name || '|' || price_amount || '|' || is_weighted FROM product;"));
        // Available is derived: 10 on hand minus 3 reserved gives 7.
        Assert.Equal("7", await factory.ScalarAsync("SELECT available_quantity FROM warehouse_stock WHERE id = 'ws-1';"));
        // One cache row per entity: document, line, product and stock make 4. Integer results come
        // back as long.
        Assert.Equal(4L, await factory.ScalarAsync("SELECT COUNT(*) FROM sync_entity_cache;"));
    }

    [Fact]
    public async Task Pulled_changes_spare_products_with_local_edits_and_delete_documents()
    {
        var factory = await TestDatabase.CreateAsync();
        var sink = new SqliteSyncDataSink(factory);
        await sink.ApplyBootstrapPageAsync(SalePage());
        await using (var connection = await factory.OpenAsync())
        await using (var transaction = connection.BeginTransaction())
        {
            // A queued outbox operation for the product marks it as edited locally.
            await AtomicOutboxWriter.EnqueueAsync(connection, transaction,
                OutboxOperation.Create("products", "update", ProductId, "product:" + ProductId, "{}", "product:update:1", null));
            transaction.Commit();
        }

        await sink.ApplyChangesAsync(
        [
            new SyncChangeV1("products", "update", Json(new { id = ProductId, name = "Мука высшего сорта", sellingPrice = 500 })),
            new SyncChangeV1("salesDocuments", "delete", Json(new { id = "sd-1" }), Deleted: true)
        ]);

        // The pulled rename and new price are ignored because the product has a pending local
        // edit, so the bootstrap values 400 and the old name remain.
        Assert.Equal("Мука|400", await factory.ScalarAsync("SELECT name || '|' || price_amount FROM product;"));
        Assert.Equal(0L, await factory.ScalarAsync("SELECT COUNT(*) FROM sales_document;"));
        // Deleting the document also removes its lines.
        Assert.Equal(0L, await factory.ScalarAsync("SELECT COUNT(*) FROM sales_document_line;"));
        // The cache keeps a tombstone with deleted = 1 rather than dropping the row.
        Assert.Equal(1L, await factory.ScalarAsync("SELECT deleted FROM sync_entity_cache WHERE entity_id = 'sd-1';"));

        // A delete and a later re-create of the same document in one batch leave it alive.
        await sink.ApplyChangesAsync(
        [
            new SyncChangeV1("salesDocuments", "delete", Json(new { id = "sd-1" }), Deleted: true),
            new SyncChangeV1("salesDocuments", "create", SalePage()["salesDocuments"][0])
        ]);
        // Changes apply in batch order, so the create after the delete wins and clears the
        // tombstone.
        Assert.Equal(1L, await factory.ScalarAsync("SELECT COUNT(*) FROM sales_document;"));
        Assert.Equal(0L, await factory.ScalarAsync("SELECT deleted FROM sync_entity_cache WHERE entity_id = 'sd-1';"));
    }

    [Fact]
    public async Task Outbox_source_leases_acknowledges_and_backs_off()
    {
        var factory = await TestDatabase.CreateAsync();
        var first = OutboxOperation.Create("productBarcodes", "create", "b1", "product:1", """{"barcode":"111"}""", "k1", null);
        // The second operation lists the first as a dependency; the third stands alone.
        var second = OutboxOperation.Create("productBarcodes", "update", "b1", "product:1", """{"id":"b1","barcode":"222"}""", "k2", [first.OperationId]);
        var third = OutboxOperation.Create("productBarcodes", "delete", "b3", "product:3", """{"id":"b3"}""", "k3", null);
        await using (var connection = await factory.OpenAsync())
        await using (var transaction = connection.BeginTransaction())
        {
            // All three are enqueued in one transaction, so none is visible until the commit.
            foreach (var operation in new[] { first, second, third })
            {
                await AtomicOutboxWriter.EnqueueAsync(connection, transaction, operation);
            }

            transaction.Commit();
        }

        var source = new SqliteOutboxSource(new OutboxRepository(factory));
        // Fetching also leases the returned operations, which is why the next call comes back
        // empty.
        var pending = await source.GetPendingAsync(10);

        // The second waits for the first; the payload gains the entity id it lacked.
        Assert.Equal([first.OperationId.ToString("D"), third.OperationId.ToString("D")], pending.Select(operation => operation.OperationId));
        Assert.Equal("b1", pending[0].Data!.Value.GetProperty("id").GetString());
        // The first and third are now leased, and the second still waits on the unacknowledged
        // first.
        Assert.Empty(await source.GetPendingAsync(10));

        // The first succeeds and the third is rejected with an error code.
        await source.ApplyResultsAsync(
        [
            new SyncOperationResultV1(first.OperationId.ToString("D"), true),
            new SyncOperationResultV1(third.OperationId.ToString("D"), false, "conflict", ErrorCode: "version_conflict")
        ]);

        // Acknowledging the first releases the second.
        Assert.Equal([second.OperationId.ToString("D")], (await source.GetPendingAsync(10)).Select(operation => operation.OperationId));
        // The rejected operation is Failed with one attempt recorded, and its next attempt lies
        // after now, so it is held back.
        Assert.Equal("Failed|1|version_conflict", await factory.ScalarAsync(
            "SELECT state || '|' || attempt_count || '|' || last_error_code FROM outbox_operation WHERE operation_id = $id AND next_attempt_at > $now;",
            ("$id", third.OperationId.ToString("D")), ("$now", DateTimeOffset.UtcNow.ToString("O"))));
        // Acknowledgement stamps acked_at.
        Assert.NotNull(await factory.ScalarAsync("SELECT acked_at FROM outbox_operation WHERE operation_id = $id AND state = 'Acknowledged';", ("$id", first.OperationId.ToString("D"))));

        // A push that never answered: its lease runs out and the operation is sent again.
        await factory.ExecuteAsync("UPDATE outbox_operation SET next_attempt_at = '2000-01-01T00:00:00.0000000+00:00' WHERE state = 'InFlight';");
        // With its lease moved into the past, the leased second operation is returned again. The
        // failed third still waits out its backoff.
        Assert.Equal([second.OperationId.ToString("D")], (await source.GetPendingAsync(10)).Select(operation => operation.OperationId));
    }

    [Fact]
    public async Task Cursor_store_round_trips_state_per_scope()
    {
        var factory = await TestDatabase.CreateAsync();
        var store = new SqliteSyncCursorStore(factory);
        // A fresh database yields the all-empty state with a zero core v2 cursor.
        var empty = await store.LoadAsync();
        Assert.Equal(new SyncCursorState(null, null, null, false, null, false, 0, null), empty);

        // The with-expression sets these fields and keeps the others from the empty state.
        var state = empty with { BootstrapCompleted = true, PullCursor = "42", LastSyncedAt = DateTimeOffset.UnixEpoch, CoreV2Cursor = 7, CoreV2Watermark = 9 };
        await store.SaveAsync(state);

        Assert.Equal(state, await store.LoadAsync());
        // Saving the default scope leaves the "core-v2" scope empty.
        Assert.Equal(empty, await new SqliteSyncCursorStore(factory, "core-v2").LoadAsync());
        // The time is stored as round-trip text, so the Unix epoch reads back with a zero offset.
        Assert.Equal("1970-01-01T00:00:00.0000000+00:00", await factory.ScalarAsync("SELECT last_synced_at FROM sync_state;"));
    }
}
