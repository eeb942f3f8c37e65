/*
 * Declares the interfaces SyncWorker depends on. A transport exchanges bootstrap, push and pull
 * messages with the server, and a cursor store keeps the resume state between runs. A sink
 * receives bootstrap pages and pulled changes, and an outbox supplies pending operations and takes
 * back their push results. ICoreSyncV2Transport is a second transport shape that uses numeric
 * cursors and watermarks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoTec.Contracts;

namespace GalnoTec.Sync;

public interface ISyncTransport
{
    /// <summary>
    /// SyncWorker calls this with only a cursor, so include and limit keep their defaults.
    /// </summary>
    Task<SyncBootstrapResponseV1> BootstrapAsync(string? cursor = null, string? include = null, int limit = 500, CancellationToken cancellationToken = default);
    Task<SyncPushResponseV1> PushAsync(SyncPushRequestV1 request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The worker passes the same since value on every page of one pull and moves through pages by
    /// cursor.
    /// </summary>
    Task<SyncPullResponseV1> PullAsync(DateTimeOffset? since, string? cursor, string? deviceId, int limit = 500, CancellationToken cancellationToken = default);
}

public interface ICoreSyncV2Transport
{
    Task<CoreSyncV2Capabilities> NegotiateAsync(CancellationToken cancellationToken = default);
    Task<CoreSyncV2BootstrapPage> BootstrapAsync(string? cursor = null, int limit = 200, CancellationToken cancellationToken = default);
    Task<CoreSyncV2PullResult> PullAsync(long cursor, long? watermark = null, int limit = 100, bool bootstrap = false, CancellationToken cancellationToken = default);
}

public interface ISyncCursorStore
{
    /// <summary>
    /// SyncWorker calls this once at the start of each run. It reads the returned state to choose
    /// whether to bootstrap and where to resume.
    /// </summary>
    Task<SyncCursorState> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// SyncWorker calls this after every bootstrap or pull page, so the saved state lags the server
    /// by at most one page.
    /// </summary>
    Task SaveAsync(SyncCursorState state, CancellationToken cancellationToken = default);
}

public interface ISyncDataSink
{
    Task ApplyBootstrapPageAsync(IReadOnlyDictionary<string, JsonElement[]> data, CancellationToken cancellationToken = default);
    Task ApplyChangesAsync(IReadOnlyList<SyncChangeV1> changes, CancellationToken cancellationToken = default);
}

public interface IOutboxSource
{
    Task<IReadOnlyList<SyncOperationV1>> GetPendingAsync(int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// The worker counts results whose Success is true as pushed.
    /// </summary>
    Task ApplyResultsAsync(IReadOnlyList<SyncOperationResultV1> results, CancellationToken cancellationToken = default);
}

public interface ISyncWorker
{
    Task<SyncRunResult> RunOnceAsync(string deviceId, CancellationToken cancellationToken = default);
}
