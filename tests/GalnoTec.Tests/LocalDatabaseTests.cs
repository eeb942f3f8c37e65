/*
 * Runs the SQLite layer against real database files: the migrator on a new file and on a file left
 * at schema version 1, the sale draft and inventory transfer repositories through save, load and
 * delete, and the one-time reporting of performance measurements. Each test opens its database
 * through TestDatabase, and the assertions read the tables directly with SQL where the
 * repositories return no value.
 */
using GalnoTec.Domain;
using GalnoTec.Infrastructure.Sqlite;

namespace GalnoTec.Tests;

public class LocalDatabaseTests
{
    /// <summary>
    /// Joins every schema object's name and SQL into one string, so a single comparison shows
    /// whether a second migration run changed anything.
    /// </summary>
    private const string Schema = "SELECT group_concat(name || ':' || sql, ';') FROM sqlite_master;";

    /// <summary>
    /// Marks the product as needing marking and sets its cost to half its price, so a price of 450
    /// gives a cost of 225; the barcode is left empty.
    /// </summary>
    internal static Product Product(string name, decimal price, decimal stock = 100m) =>
        new(Guid.NewGuid(), "ART-" + name, name, "", "шт", new Money(price, "KZT"), stock, false, "KZTIN-000001", markingRequired: true, costPrice: price / 2);

    [Fact]
    public async Task Migrator_brings_a_new_file_to_19_once_and_refuses_a_newer_one()
    {
        var factory = new LocalDatabaseConnectionFactory(TestDatabase.NewPath());
        var migrator = new LocalDatabaseMigrator(factory);

        await migrator.MigrateAsync();
        var schema = await factory.ScalarAsync(Schema);
        // A second run on a file that is already migrated must add no version rows and must leave
        // the schema text unchanged.
        await migrator.MigrateAsync();

        Assert.Equal(19L, await factory.ScalarAsync("SELECT MAX(version) FROM __schema_migrations;"));
        Assert.Equal(19L, await factory.ScalarAsync("SELECT COUNT(*) FROM __schema_migrations;"));
        Assert.Equal(schema, await factory.ScalarAsync(Schema));

        // A recorded version above 19 makes the migrator refuse to run, and its message names that
        // version.
        await factory.ExecuteAsync("INSERT INTO __schema_migrations(version, applied_at) VALUES (20, 'later');");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => migrator.MigrateAsync());
        Assert.Contains("20", refused.Message);
    }

    [Fact]
    public async Task Migrator_brings_a_file_of_schema_1_forward()
    {
        var factory = new LocalDatabaseConnectionFactory(TestDatabase.NewPath());
        // Builds a version 1 file by hand: the base schema, a migrations table holding only
        // version 1, and one product whose barcode carries spaces and lower-case letters.
        await factory.ExecuteAsync(LocalDatabaseSchema.CreateSql + """
            CREATE TABLE __schema_migrations (version INTEGER PRIMARY KEY, applied_at TEXT NOT NULL);
            INSERT INTO __schema_migrations VALUES (1, '2024-01-01T00:00:00.0000000+00:00');
            INSERT INTO product(id, article, name, barcode, unit, price_amount, currency, available_quantity, is_weighted, updated_at)
            VALUES ('p1', 'A1', 'Мука', ' 46 01ab ', 'шт', '10', 'KZT', '5', 0, '2024-01-01T00:00:00.0000000+00:00');
            """);

        await new LocalDatabaseMigrator(factory).MigrateAsync();

        Assert.Equal(19L, await factory.ScalarAsync("SELECT MAX(version) FROM __schema_migrations;"));
        Assert.Equal(1L, await factory.ScalarAsync("SELECT COUNT(*) FROM pragma_table_info('product') WHERE name = 'marking_category_name';"));
        // Migration copies the product's barcode into product_barcode as its primary, normalized
        // by dropping spaces and upper-casing, so ' 46 01ab ' becomes 4601AB.
        Assert.Equal("4601AB", await factory.ScalarAsync("SELECT barcode_normalized FROM product_barcode WHERE product_id = 'p1' AND is_primary = 1;"));
    }

    [Fact]
    public async Task Sale_draft_is_saved_replaced_loaded_and_deleted()
    {
        var factory = await TestDatabase.CreateAsync();
        var repository = new SaleDraftRepository(factory);
        var draft = new SaleDraft();
        var flour = Product("Мука", 450m);
        var salt = Product("Соль", 120m);
        // A fractional quantity such as 1.5 is allowed for the second line.
        draft.Add(flour, 2).SetDiscount(5);
        draft.Add(salt, 1.5m);

        await repository.SaveAsync(draft);
        var stored = await repository.LoadAsync(draft.Id);

        Assert.NotNull(stored);
        // Lines come back in the order they were added, numbered from 0, with quantity and
        // discount kept.
        Assert.Equal([("Мука", 2m, 5m, 0), ("Соль", 1.5m, 0m, 1)],
            stored.Lines.Select(line => (line.Product.Name, line.Quantity, line.DiscountPercent, line.LineNumber)));
        Assert.Equal(new Money(450m, "KZT"), stored.Lines[0].Product.Price);

        draft.Remove(flour.Id);
        // Saving again replaces the stored lines, so the removed flour line is gone.
        await repository.SaveAsync(draft);
        Assert.Equal(["Соль"], (await repository.LoadAsync(draft.Id))!.Lines.Select(line => line.Product.Name));

        await repository.DeleteAsync(draft.Id);
        Assert.Null(await repository.LoadAsync(draft.Id));
        // Deleting the draft removes its line rows as well, while the product row written with it
        // stays, with marking_required stored as 1.
        Assert.Equal(0L, await factory.ScalarAsync("SELECT COUNT(*) FROM sale_draft_line;"));
        Assert.Equal(1L, await factory.ScalarAsync("SELECT marking_required FROM product WHERE id = $id;", ("$id", flour.Id.ToString("D"))));
    }

    [Fact]
    public async Task Inventory_transfer_is_created_saved_listed_read_and_posted()
    {
        var repository = new InventoryTransferRepository(await TestDatabase.CreateAsync());
        var created = await repository.CreateAsync("wh-main", "wh-shop");
        // The lines are given out of order, l2 before l1, so the read below shows that lines are
        // sorted by line number.
        var lines = new[]
        {
            new InventoryTransferLine("l2", "p2", "Соль", "A2", "кг", 1.5m, 2),
            new InventoryTransferLine("l1", "p1", "Мука", "A1", "шт", 3m, 1)
        };

        await repository.SaveAsync(created with { Reason = "Пополнение", Lines = lines });
        // Setting the status to posted also stamps PostedAt, which is checked below.
        await repository.SetStatusAsync(created.Id, "posted");
        var read = await repository.GetAsync(created.Id);

        Assert.NotNull(read);
        Assert.Equal(("Пополнение", "posted"), (read.Reason, read.Status));
        Assert.NotNull(read.PostedAt);
        Assert.Equal(["l1", "l2"], read.Lines.Select(line => line.Id));
        // After sorting, index 1 is l2, whose quantity of 1.5 survives the round trip.
        Assert.Equal(1.5m, read.Lines[1].Quantity);
        Assert.Equal([created.Id], (await repository.ListAsync()).Select(document => document.Id));
        Assert.Null(await repository.GetAsync("missing"));
    }

    [Fact]
    public async Task Inventory_transfer_rejects_one_warehouse_repeated_products_and_empty_quantities()
    {
        var repository = new InventoryTransferRepository(await TestDatabase.CreateAsync());
        // Warehouse ids that differ only in letter case count as the same warehouse and are
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateAsync("WH-1", "wh-1"));

        var created = await repository.CreateAsync("wh-1", "wh-2");
        var line = new InventoryTransferLine("l1", "p1", "Мука", "A1", "шт", 3m, 1);
        // Two lines for product p1 are refused even with different ids and line numbers, and a
        // zero quantity is refused too; neither failed save leaves any lines behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveAsync(created with { Lines = [line, line with { Id = "l2", LineNumber = 2 }] }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveAsync(created with { Lines = [line with { Quantity = 0m }] }));
        Assert.Empty((await repository.GetAsync(created.Id))!.Lines);
    }

    [Fact]
    public void Performance_measurement_reports_once()
    {
        // Measure returns a disposable that reports a sample to the static Measured event, and the
        // second Dispose must add nothing. The listener is removed in finally so it cannot collect
        // samples from other tests.
        var samples = new List<SqlitePerformanceSample>();
        void Listener(SqlitePerformanceSample sample) => samples.Add(sample);
        SqlitePerformanceDiagnostics.Measured += Listener;
        try
        {
            var measurement = SqlitePerformanceDiagnostics.Measure("catalog.search");
            measurement.Dispose();
            measurement.Dispose();
        }
        finally
        {
            SqlitePerformanceDiagnostics.Measured -= Listener;
        }

        Assert.Equal("catalog.search", Assert.Single(samples).Scenario);
        // A scenario name made only of whitespace is rejected.
        Assert.Throws<ArgumentException>(() => SqlitePerformanceDiagnostics.Measure(" "));
    }
}
