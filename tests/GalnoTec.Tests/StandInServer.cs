/*
 * Starts the server application on a loopback address with one user account, and exposes its base
 * URL and ServerStore to tests. SignInAsync logs a named device in over HTTP and bundles its HTTP
 * client, token store, auth client and local database into a Device. Device then builds v1 and
 * core v2 sync clients and workers that share those pieces. Disposing stops the application.
 */
using GalnoTec.Infrastructure.Sqlite;
using GalnoTec.ServerClient;
using GalnoTec.Stubs;
using GalnoTec.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GalnoTec.Tests;

/// <summary>The GalnoTec server stand-in on a free loopback port, and devices signed in to it.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    /// <summary>
    /// Passed to the server as its only user through --user, and reused by SignInAsync for every
    /// login.
    /// </summary>
    public const string Email = "cashier@shop.kz";
    public const string Password = "s3cret";
    private readonly WebApplication app;

    private StandInServer(WebApplication app)
    {
        this.app = app;
        // The constructor runs only after StartAsync, so Urls holds the bound address. Single()
        // requires exactly one.
        Url = new Uri(app.Urls.Single());
        Store = app.Services.GetRequiredService<ServerStore>();
    }

    public Uri Url { get; }

    public ServerStore Store { get; }

    public static async Task<StandInServer> StartAsync(params string[] options)
    {
        // Port 0 lets the operating system choose a free port. Extra options follow the defaults.
        var app = ServerApp.Create(["--urls", "http://127.0.0.1:0", "--user", $"{Email}:{Password}", .. options]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    /// <summary>A device as the desktop app wires it: its own database, signed in, with its clients.</summary>
    public async Task<Device> SignInAsync(string deviceId, LocalDatabaseConnectionFactory? database = null)
    {
        var http = GalnoTecHttpClientFactory.Create(Url);
        var tokens = new InMemoryAccessTokenStore();
        var auth = new GalnoTecAuthClient(http, tokens);
        // Login finishes before the Device is built, so the shared token store already holds
        // tokens for the sync clients.
        await auth.LoginAsync(Email, Password, deviceId, "GalnoTec tests");
        // A caller may pass an existing database to keep local state across sign-ins; otherwise
        // each device gets a fresh migrated one.
        return new Device(deviceId, database ?? await TestDatabase.CreateAsync(), http, tokens, auth);
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    internal sealed record Device(string Id, LocalDatabaseConnectionFactory Database, HttpClient Http, InMemoryAccessTokenStore Tokens, GalnoTecAuthClient Auth)
    {
        /// <summary>
        /// Protocol 1 is the default; CoreWorker asks for 2.
        /// </summary>
        public GalnoTecSyncClient SyncClient(int protocol = 1) => new(Http, Tokens, authClient: Auth, deviceId: Id, syncProtocolVersion: protocol);

        /// <summary>
        /// The cursor store, data sink and outbox source all read and write the same device
        /// database.
        /// </summary>
        public SyncWorker Worker() => new(SyncClient(), new SqliteSyncCursorStore(Database), new SqliteSyncDataSink(Database), new SqliteOutboxSource(new OutboxRepository(Database)));

        public GalnoTecCoreSyncV2Client CoreClient() => new(Http, Tokens, Id, authClient: Auth);

        /// <summary>
        /// The "core-v2" scope keeps this worker's cursor apart from the v1 worker's, while data
        /// and outbox stay shared.
        /// </summary>
        public CoreV2SyncWorker CoreWorker() => new(CoreClient(), SyncClient(2), new SqliteSyncCursorStore(Database, "core-v2"), new SqliteSyncDataSink(Database), new SqliteOutboxSource(new OutboxRepository(Database)));
    }
}
