/*
 * Runs SyncWorker and CoreV2SyncWorker against in-memory transports that hand out queued replies
 * in order. The replies break the sync protocol. MemoryCursorStore and MemorySink count saves,
 * pages and changes, so each test can check how far the worker got before throwing
 * InvalidOperationException. Next removes one reply per call, so a test must queue one reply for
 * every request it expects. A request beyond the queue throws ArgumentOutOfRangeException rather
 * than the expected exception, which makes the test fail.
 */
using System.Text.Json;
using GalnoTec.Contracts;
using GalnoTec.Sync;

namespace GalnoTec.Tests;

/// <summary>The workers against replies that break the protocol, from a transport written here.</summary>
public class SyncWorkerProtocolTests
{
    /// <summary>
    /// A single product row carrying only an id, reused by both the bootstrap and the pull replies.
    /// </summary>
    private static readonly Dictionary<string, JsonElement[]> OneProduct = new() { ["products"] = [JsonSerializer.SerializeToElement(new { id = "p1" })] };

    private static SyncBootstrapResponseV1 Bootstrap(bool hasMore, string cursor, bool partial = false, IReadOnlyList<SyncTableErrorV1>? errors = null) =>
        new(true, partial, OneProduct, ["products"], cursor, hasMore, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, TableErrors: errors);

    /// <summary>
    /// The cursor is nullable here so a reply can omit it while still claiming more to come.
    /// </summary>
    private static SyncPullResponseV1 Pull(bool hasMore, string? cursor) =>
        new(true, false, [new SyncChangeV1("products", "update", OneProduct["products"][0])], cursor, null, hasMore, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    [Fact]
    public async Task V1_worker_refuses_a_page_with_more_to_come_and_no_cursor_after_saving_it()
    {
        var store = new MemoryCursorStore();
        var sink = new MemorySink();
        // The cursor is only whitespace, which the worker treats as missing.
        var transport = new ScriptedTransport { Bootstraps = { Bootstrap(hasMore: true, cursor: " ") } };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncWorker(transport, store, sink, new EmptyOutbox()).RunOnceAsync("pos-1"));

        Assert.Contains("bootstrap cursor", error.Message);
        // The page was applied and state saved once before the refusal, and bootstrap is not
        // marked complete, so the next run starts the bootstrap again.
        Assert.Equal((1, 1, false), (sink.Pages, store.Saves, store.State.BootstrapCompleted));

        // Marking bootstrap done sends the next run to pull. The bootstrap queue is already empty.
        store.State = store.State with { BootstrapCompleted = true };
        transport.Pulls.Add(Pull(hasMore: true, cursor: null));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncWorker(transport, store, sink, new EmptyOutbox()).RunOnceAsync("pos-1"));
        Assert.Contains("pull cursor", error.Message);
        // The pull's one change reached the sink before the missing cursor was refused.
        Assert.Single(sink.Changes);
    }

    [Fact]
    public async Task V1_worker_refuses_a_partial_reply_naming_its_tables()
    {
        var sink = new MemorySink();
        var transport = new ScriptedTransport { Bootstraps = { Bootstrap(false, "1", partial: true, errors: [new("products", "timeout")]) } };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncWorker(transport, new MemoryCursorStore(), sink, new EmptyOutbox()).RunOnceAsync("pos-1"));

        // The message lists each failing table as "table: error".
        Assert.Equal("Server bootstrap was partial: products: timeout", error.Message);
        // A partial reply is refused before any page reaches the sink.
        Assert.Equal(0, sink.Pages);
    }

    [Fact]
    public async Task Core_v2_worker_refuses_a_device_without_authority_before_touching_local_state()
    {
        var store = new MemoryCursorStore();
        // Negotiation answers with capabilities the worker must refuse.
        var transport = new ScriptedCoreTransport { Capabilities = new(true, false, 2, 100, 200, true, "", DateTimeOffset.UnixEpoch) };

        // The v1 transport has no replies queued, so any call to it would throw the wrong
        // exception type. The expected InvalidOperationException shows the refusal comes first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CoreV2SyncWorker(transport, new ScriptedTransport(), store, new MemorySink(), new EmptyOutbox()).RunOnceAsync("pos-1"));

        // No cursor save happened, so the capability check precedes any local write.
        Assert.Equal(0, store.Saves);
        transport.Capabilities = transport.Capabilities with { AuthorityEnabled = true, FreshBootstrapSupported = false, FreshBootstrapBlocker = "snapshot_rebuilding" };
        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => new CoreV2SyncWorker(transport, new ScriptedTransport(), store, new MemorySink(), new EmptyOutbox()).RunOnceAsync("pos-1"));
        // The blocker text becomes the exception message as it stands.
        Assert.Equal("snapshot_rebuilding", blocked.Message);
    }

    [Fact]
    public async Task Core_v2_worker_refuses_a_missing_bootstrap_cursor_and_a_pull_cursor_that_does_not_advance()
    {
        var store = new MemoryCursorStore();
        var sink = new MemorySink();
        var transport = new ScriptedCoreTransport
        {
            Capabilities = new(true, true, 2, 100, 200, true, "", DateTimeOffset.UnixEpoch),
            Bootstraps = { new CoreSyncV2BootstrapPage(2, true, "s1", DateTimeOffset.UnixEpoch, 5, OneProduct, "", true) }
        };
        var worker = new CoreV2SyncWorker(transport, new ScriptedTransport(), store, sink, new EmptyOutbox());

        // The queued page's cursor is an empty string. The page is applied, but the run fails and
        // the core bootstrap is not marked complete.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => worker.RunOnceAsync("pos-1"));
        Assert.Contains("continuation cursor", error.Message);
        Assert.Equal((1, false), (sink.Pages, store.State.CoreV2BootstrapCompleted));

        // Starting from cursor 5 means a pull that ends at 5 has not moved.
        store.State = store.State with { CoreV2BootstrapCompleted = true, CoreV2Cursor = 5 };
        var change = new CoreSyncV2Change(5, "products", "p1", "update", 2, "h", OneProduct["products"][0], OneProduct["products"][0], DateTimeOffset.UnixEpoch);
        // The numbers in this result leave the cursor at 5, the value already stored.
        transport.Pulls.Add(new CoreSyncV2PullResult(2, false, 5, 5, 9, true, [change]));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => worker.RunOnceAsync("pos-1"));
        Assert.Equal("Core V2 cursor did not advance.", error.Message);
        // The core change reached the sink as a v1 change for "products", not deleted, before the
        // refusal.
        Assert.Equal(("products", false), (Assert.Single(sink.Changes).Table, sink.Changes[0].Deleted));
    }

    /// <summary>
    /// Removes and returns the first queued reply. An empty list throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static T Next<T>(List<T> replies)
    {
        var reply = replies[0];
        replies.RemoveAt(0);
        return reply;
    }

    private sealed class MemoryCursorStore : ISyncCursorStore
    {
        /// <summary>
        /// Starts from the same empty state the SQLite store returns for a new scope.
        /// </summary>
        public SyncCursorState State { get; set; } = new(null, null, null, false, null, false, 0, null);
        /// <summary>
        /// Counts saves, so a test can tell whether the worker persisted anything.
        /// </summary>
        public int Saves { get; private set; }

        public Task<SyncCursorState> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);

        public Task SaveAsync(SyncCursorState state, CancellationToken cancellationToken = default)
        {
            State = state;
            Saves++;
            return Task.CompletedTask;
        }
    }

    private sealed class MemorySink : ISyncDataSink
    {
        public int Pages { get; private set; }
        public List<SyncChangeV1> Changes { get; } = [];

        public Task ApplyBootstrapPageAsync(IReadOnlyDictionary<string, JsonElement[]> data, CancellationToken cancellationToken = default)
        {
            // Only the count is kept; the page data is discarded.
            Pages++;
            return Task.CompletedTask;
        }

        public Task ApplyChangesAsync(IReadOnlyList<SyncChangeV1> changes, CancellationToken cancellationToken = default)
        {
            Changes.AddRange(changes);
            return Task.CompletedTask;
        }
    }

    private sealed class EmptyOutbox : IOutboxSource
    {
        /// <summary>
        /// Nothing is ever pending, so the workers have nothing to push.
        /// </summary>
        public Task<IReadOnlyList<SyncOperationV1>> GetPendingAsync(int limit, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<SyncOperationV1>>([]);

        public Task ApplyResultsAsync(IReadOnlyList<SyncOperationResultV1> results, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class ScriptedTransport : ISyncTransport
    {
        public List<SyncBootstrapResponseV1> Bootstraps { get; } = [];
        public List<SyncPullResponseV1> Pulls { get; } = [];

        public Task<SyncBootstrapResponseV1> BootstrapAsync(string? cursor = null, string? include = null, int limit = 500, CancellationToken cancellationToken = default) => Task.FromResult(Next(Bootstraps));

        /// <summary>
        /// Throws if called, so an unexpected push fails the test.
        /// </summary>
        public Task<SyncPushResponseV1> PushAsync(SyncPushRequestV1 request, CancellationToken cancellationToken = default) => throw new InvalidOperationException("Nothing to push.");

        public Task<SyncPullResponseV1> PullAsync(DateTimeOffset? since, string? cursor, string? deviceId, int limit = 500, CancellationToken cancellationToken = default) => Task.FromResult(Next(Pulls));
    }

    private sealed class ScriptedCoreTransport : ICoreSyncV2Transport
    {
        /// <summary>
        /// Left null until a test sets it; each core test sets it before the worker negotiates.
        /// </summary>
        public CoreSyncV2Capabilities Capabilities { get; set; } = null!;
        public List<CoreSyncV2BootstrapPage> Bootstraps { get; } = [];
        public List<CoreSyncV2PullResult> Pulls { get; } = [];

        public Task<CoreSyncV2Capabilities> NegotiateAsync(CancellationToken cancellationToken = default) => Task.FromResult(Capabilities);

        public Task<CoreSyncV2BootstrapPage> BootstrapAsync(string? cursor = null, int limit = 200, CancellationToken cancellationToken = default) => Task.FromResult(Next(Bootstraps));

        /// <summary>
        /// The arguments are ignored; only queue order decides the reply.
        /// </summary>
        public Task<CoreSyncV2PullResult> PullAsync(long cursor, long? watermark = null, int limit = 100, bool bootstrap = false, CancellationToken cancellationToken = default) => Task.FromResult(Next(Pulls));
    }
}
