using System.Net;
using System.Text.Json;
using GalnoTec.Contracts;
using GalnoTec.Infrastructure.Sqlite;
using GalnoTec.ServerClient;

namespace GalnoTec.Tests;

public class ServerSyncTests
{
    [Fact]
    public async Task Sign_in_stores_both_tokens_refuses_a_wrong_password_and_logs_out_locally()
    {
        await using var server = await StandInServer.StartAsync();
        var http = GalnoTecHttpClientFactory.Create(new Uri(server.Url, "/shop"));
        // A base address with a path keeps that path and gets api/ added under it, so /shop
        // becomes /shop/api/.
        Assert.Equal(new Uri(server.Url, "/shop/api/"), http.BaseAddress);
        http = GalnoTecHttpClientFactory.Create(server.Url);
        var tokens = new InMemoryAccessTokenStore();
        var auth = new GalnoTecAuthClient(http, tokens);

        var refused = await Assert.ThrowsAsync<GalnoTecApiException>(() => auth.LoginAsync(StandInServer.Email, "wrong", "pos-1"));
        // A wrong password is a 401 whose message is the server's error code, and nothing is
        // stored.
        Assert.Equal((HttpStatusCode.Unauthorized, "invalid_credentials"), (refused.StatusCode, refused.Message));
        Assert.Null(await tokens.GetAsync());

        var login = await auth.LoginAsync(StandInServer.Email, StandInServer.Password, "pos-1");
        // A sign-in stores both the access token and the refresh token from the answer.
        Assert.Equal(login.AccessToken, await tokens.GetAsync());
        Assert.Equal(login.RefreshToken, await tokens.GetRefreshTokenAsync());

        await auth.LogoutLocalAsync();
        Assert.Equal((null, null), (await tokens.GetAsync(), await tokens.GetRefreshTokenAsync()));
        // After a local logout both tokens are gone, so a refresh has no refresh token to use and
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RefreshAsync("pos-1"));
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_repeated()
    {
        // The server is started with a short access token lifetime, and the delay lets the token
        // expire before the bootstrap call.
        await using var server = await StandInServer.StartAsync("--access-token-lifetime", "1");
        var device = await server.SignInAsync("pos-1");
        var (access, refresh) = (await device.Tokens.GetAsync(), await device.Tokens.GetRefreshTokenAsync());
        await Task.Delay(TimeSpan.FromSeconds(1.2));

        // The bootstrap succeeds only after the client refreshes the expired token and repeats the
        // request.
        var page = await device.SyncClient().BootstrapAsync();

        Assert.True(page.Success);
        Assert.NotEqual(access, await device.Tokens.GetAsync());
        // Both tokens change, so a refresh issues a new refresh token as well.
        Assert.NotEqual(refresh, await device.Tokens.GetRefreshTokenAsync());
        // The old refresh token was spent by the rotation.
        await device.Tokens.SetSessionAsync(access, refresh);
        await Assert.ThrowsAsync<GalnoTecApiException>(() => device.Auth.RefreshAsync("pos-1"));
    }

    [Fact]
    public async Task A_barcode_change_on_one_device_reaches_another_through_push_bootstrap_and_pull()
    {
        await using var server = await StandInServer.StartAsync();
        var deviceA = await server.SignInAsync("pos-a");
        var deviceB = await server.SignInAsync("pos-b");
        var productId = Guid.NewGuid();
        var barcodesA = new ProductBarcodeRepository(deviceA.Database);
        var primary = new ProductBarcodeRecord(Guid.NewGuid(), productId, "4870001000011", true, true, 1m);
        var box = new ProductBarcodeRecord(Guid.NewGuid(), productId, "4870001000028", false, true, 6m);
        // Device A writes two barcodes, which queues two create operations in its outbox.
        await barcodesA.ReplaceLocalAsync(productId, "org-1", [primary, box]);

        var first = await deviceA.Worker().RunOnceAsync(deviceA.Id);
        // The first run bootstraps one page and pushes both operations, which end up acknowledged,
        // and a second run finds nothing left to push.
        Assert.Equal((1, 2), (first.BootstrappedPages, first.PushedOperations));
        Assert.Equal(2L, await deviceA.Database.ScalarAsync("SELECT COUNT(*) FROM outbox_operation WHERE state = 'Acknowledged';"));
        Assert.Equal(0, (await deviceA.Worker().RunOnceAsync(deviceA.Id)).PushedOperations);

        // Device B's run brings both barcodes, including the box's package quantity of 6.
        await deviceB.Worker().RunOnceAsync(deviceB.Id);
        var barcodesB = new ProductBarcodeRepository(deviceB.Database);
        Assert.Equal([("4870001000011", 1m), ("4870001000028", 6m)], (await barcodesB.ListForProductAsync(productId)).Select(value => (value.Barcode, value.PackageQuantity)));

        await barcodesA.ReplaceLocalAsync(productId, "org-1", [primary]);
        // Dropping the box queues a delete and an update, so two operations go out.
        Assert.Equal(2, (await deviceA.Worker().RunOnceAsync(deviceA.Id)).PushedOperations);
        var pulled = await deviceB.Worker().RunOnceAsync(deviceB.Id);
        // B is already bootstrapped, so it only pulls the two changes, after which the box is gone
        // there too.
        Assert.Equal((0, 2), (pulled.BootstrappedPages, pulled.PulledChanges));
        Assert.Equal([primary.Id], (await barcodesB.ListForProductAsync(productId)).Select(value => value.Id));

        await deviceA.SyncClient().ReportDeviceHealthAsync(new { deviceId = deviceA.Id, pendingOperations = 0, scale = "Ready" });
        // The server stores the health report under the device id.
        Assert.Equal("Ready", server.Store.DeviceHealth[deviceA.Id].GetProperty("scale").GetString());
    }

    [Fact]
    public async Task Core_v2_worker_bootstraps_seeded_rows_pushes_the_outbox_and_pulls_later_changes()
    {
        var productId = Guid.NewGuid().ToString("D");
        // The seed file gives the server one product and one warehouse stock row before the device
        // signs in.
        var seed = Path.Combine(Directory.CreateTempSubdirectory("galnotec-seed-").FullName, "seed.json");
        await File.WriteAllTextAsync(seed, JsonSerializer.Serialize(new Dictionary<string, object[]>
        {
            ["products"] = [new { id = productId, article = "M-1", name = "Мука", unit = "кг", sellingPrice = 450, quantity = 20 }],
            ["warehouseStocks"] = [new { id = "ws-1", warehouseId = "wh-1", productId, quantity = 20 }]
        }));
        await using var server = await StandInServer.StartAsync("--seed", seed);
        var device = await server.SignInAsync("pos-v2");
        var barcode = new ProductBarcodeRecord(Guid.NewGuid(), Guid.Parse(productId), "4870001000035", true, true, 1m);
        await new ProductBarcodeRepository(device.Database).ReplaceLocalAsync(barcode.ProductId, "org-1", [barcode]);

        // One run of the core v2 worker bootstraps one page, pushes the one barcode operation, and
        // pulls one change.
        var first = await device.CoreWorker().RunOnceAsync(device.Id);

        Assert.Equal((1, 1, 1), (first.BootstrappedPages, first.PushedOperations, first.PulledChanges));
        // Seeded values reach the local tables: name and price in product, and quantity 20 in
        // warehouse_stock.
        Assert.Equal("Мука|450", await device.Database.ScalarAsync("SELECT name || '|' || price_amount FROM product;"));
        Assert.Equal("20", await device.Database.ScalarAsync("SELECT quantity FROM warehouse_stock WHERE id = 'ws-1';"));
        // The server holds the barcode row under the barcode's id.
        Assert.Equal("4870001000035", server.Store.Rows("productBarcodes")[barcode.Id.ToString("D")].GetProperty("barcode").GetString());

        var office = await server.SignInAsync("back-office");
        CoreSyncV2Command rename = new("rename-1", "product.update",
            JsonSerializer.SerializeToElement(new { entity_type = "products", entity_id = productId, operation = "update", payload = new { name = "Мука высшего сорта" } }));
        var applied = Assert.Single((await office.CoreClient().PushAsync([rename])).Results);
        // The same command id is pushed twice, and the second answer is marked as a replay
        // carrying the first answer's cursor, so the rename is applied only once.
        var replay = Assert.Single((await office.CoreClient().PushAsync([rename])).Results);
        Assert.Equal(("applied", false, productId), (applied.Status, applied.Replay, applied.ResourceId));
        Assert.Equal(("applied", true, applied.SyncCursor), (replay.Status, replay.Replay, replay.SyncCursor));

        var second = await device.CoreWorker().RunOnceAsync(device.Id);
        Assert.Equal((0, 0, 1), (second.BootstrappedPages, second.PushedOperations, second.PulledChanges));
        // The device pulls the one rename, and the price stays 450 because the payload carried
        // only the name.
        Assert.Equal("Мука высшего сорта|450", await device.Database.ScalarAsync("SELECT name || '|' || price_amount FROM product;"));
    }
}
