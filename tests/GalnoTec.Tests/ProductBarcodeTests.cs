/*
 * Exercises ProductBarcodeRepository.ReplaceLocalAsync, which replaces the whole barcode set of
 * one product and writes an outbox operation for each change. The first test follows creates, a
 * shrink to one barcode, and two rows swapping their barcodes. The second feeds invalid sets and
 * checks that neither barcode rows nor outbox rows appear. OutboxAsync reads the pending
 * productBarcodes operations back in the order they were written.
 */
using GalnoTec.Infrastructure.Sqlite;

namespace GalnoTec.Tests;

public class ProductBarcodeTests
{
    /// <summary>
    /// One product id serves every barcode in this class, and each test works in the database it
    /// creates itself.
    /// </summary>
    private static readonly Guid ProductId = Guid.NewGuid();

    /// <summary>
    /// Each barcode gets a fresh id, counts as active, and stands for one unit unless
    /// PackageQuantity is changed.
    /// </summary>
    private static ProductBarcodeRecord Barcode(string value, bool primary = false) =>
        new(Guid.NewGuid(), ProductId, value, primary, true, 1m);

    private static async Task<IReadOnlyList<(string Action, string EntityId)>> OutboxAsync(LocalDatabaseConnectionFactory factory)
    {
        await using var connection = await factory.OpenAsync();
        await using var command = connection.CreateCommand();
        // Ordering by rowid gives insertion order, which is the order the tests compare against.
        command.CommandText = "SELECT action, entity_id FROM outbox_operation WHERE table_name = 'productBarcodes' AND state = 'Pending' ORDER BY rowid;";
        var result = new List<(string, string)>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add((reader.GetString(0), reader.GetString(1)));
        }

        return result;
    }

    [Fact]
    public async Task Replacing_barcodes_writes_rows_and_outbox_operations_together()
    {
        var factory = await TestDatabase.CreateAsync();
        var repository = new ProductBarcodeRepository(factory);
        var primary = Barcode(" 46 01ab ", primary: true);
        var box = Barcode("4601000000099") with { PackageQuantity = 12m };

        await repository.ReplaceLocalAsync(ProductId, "org-1", [primary, box]);

        var stored = await repository.ListForProductAsync(ProductId);
        // The primary barcode is stored normalized, ' 46 01ab ' as 4601AB, while the plain digits
        // stay as given.
        Assert.Equal([("4601AB", true), ("4601000000099", false)], stored.Select(value => (value.Barcode, value.IsPrimary)));
        Assert.Equal(12m, stored[1].PackageQuantity);
        Assert.Equal([("create", primary.Id.ToString("D")), ("create", box.Id.ToString("D"))], await OutboxAsync(factory));

        await repository.ReplaceLocalAsync(ProductId, "org-1", [primary]);

        Assert.Equal([primary.Id], (await repository.ListActiveAsync()).Select(value => value.Id));
        var outbox = await OutboxAsync(factory);
        // Dropping the box gives a delete for it and an update for the kept primary, appended
        // after the two earlier creates.
        Assert.Equal([("delete", box.Id.ToString("D")), ("update", primary.Id.ToString("D"))], outbox.Skip(2));

        // The primary moves to a row listed first, and two rows swap their barcodes.
        var second = Barcode("222");
        await repository.ReplaceLocalAsync(ProductId, "org-1", [primary, second]);
        // Two rows exchange their barcodes in one call, with the primary flag moving together with
        // 4601AB, and the listing then shows the new primary first.
        await repository.ReplaceLocalAsync(ProductId, "org-1", [second with { Barcode = "4601AB", IsPrimary = true }, primary with { Barcode = "222", IsPrimary = false }]);
        Assert.Equal([(second.Id, "4601AB", true), (primary.Id, "222", false)],
            (await repository.ListForProductAsync(ProductId)).Select(value => (value.Id, value.Barcode, value.IsPrimary)));
    }

    [Fact]
    public async Task Invalid_barcode_sets_are_rejected_with_nothing_written()
    {
        var factory = await TestDatabase.CreateAsync();
        var repository = new ProductBarcodeRepository(factory);

        // The refused sets are two primaries, no primary, a blank barcode, two values that
        // normalize alike (ab1 and AB 1 both become AB1), and a zero package quantity.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ReplaceLocalAsync(ProductId, "org-1", [Barcode("111", true), Barcode("222", true)]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ReplaceLocalAsync(ProductId, "org-1", [Barcode("111")]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ReplaceLocalAsync(ProductId, "org-1", [Barcode("111", true), Barcode("  ")]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ReplaceLocalAsync(ProductId, "org-1", [Barcode("ab1", true), Barcode("AB 1")]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ReplaceLocalAsync(ProductId, "org-1", [Barcode("111", true) with { PackageQuantity = 0m }]));

        Assert.Empty(await repository.ListForProductAsync(ProductId));
        // No barcode row and no outbox operation is left, so each set is refused before anything
        // is written.
        Assert.Equal(0L, await factory.ScalarAsync("SELECT COUNT(*) FROM outbox_operation;"));
    }
}
