/*
 * Runs one sync pass for a device: it loads the saved cursor state, bootstraps page by page until
 * complete, pushes one batch of pending outbox operations, then pulls change pages until none
 * remain. State is saved after each page, so a failed run resumes from the last applied page. A
 * failed or partial server response throws before that page is applied. Warnings from all stages
 * are collected into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalnoTec.Contracts;

namespace GalnoTec.Sync;

public sealed class SyncWorker : ISyncWorker
{
    private readonly ISyncTransport _transport;
    private readonly ISyncCursorStore _cursorStore;
    private readonly ISyncDataSink _dataSink;
    private readonly IOutboxSource _outbox;

    public SyncWorker(ISyncTransport transport, ISyncCursorStore cursorStore, ISyncDataSink dataSink, IOutboxSource outbox)
    {
        _transport = transport;
        _cursorStore = cursorStore;
        _dataSink = dataSink;
        _outbox = outbox;
    }

    public async Task<SyncRunResult> RunOnceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids throw before any I/O.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        SyncCursorState state = await _cursorStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        int bootstrapPages = 0;
        int pushed = 0;
        int pulled = 0;
        bool requiresRepair = false;
        List<string> warnings = [];

        // Skipped when an earlier run finished bootstrapping. Otherwise it resumes from the saved
        // BootstrapCursor.
        while (!state.BootstrapCompleted)
        {
            var page = await _transport.BootstrapAsync(state.BootstrapCursor, cancellationToken: cancellationToken).ConfigureAwait(false);
            EnsureSuccess(page.Success, "bootstrap");
            // A partial page throws before its data is applied or the cursor saved, so the next
            // run asks for the same page again.
            EnsureComplete(page.PartialSuccess, page.TableErrors, "bootstrap");
            if (page.Warnings is not null) warnings.AddRange(page.Warnings);
            await _dataSink.ApplyBootstrapPageAsync(page.Data, cancellationToken).ConfigureAwait(false);
            bootstrapPages++;
            // LastSyncedAt takes each page's server time, so after bootstrap it becomes the since
            // value for push and pull.
            state = state with
            {
                BootstrapCursor = page.Cursor,
                LastSyncedAt = page.ServerTime,
                BootstrapCompleted = !page.HasMore
            };
            await _cursorStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
            if (!page.HasMore) break;
            // The state saved above has BootstrapCompleted false, so the next run retries from
            // this point.
            if (string.IsNullOrWhiteSpace(page.Cursor)) throw new InvalidOperationException("Server returned hasMore=true without a bootstrap cursor.");
        }

        // Only one batch of up to 500 is sent per run; the remaining operations wait for later
        // runs.
        var pending = await _outbox.GetPendingAsync(500, cancellationToken).ConfigureAwait(false);
        if (pending.Count > 0)
        {
            var response = await _transport.PushAsync(new SyncPushRequestV1(deviceId, pending, state.LastSyncedAt, false), cancellationToken).ConfigureAwait(false);
            EnsureSuccess(response.Success, "push");
            await _outbox.ApplyResultsAsync(response.Results, cancellationToken).ConfigureAwait(false);
            // For example, three results with two successes gives pushed = 2.
            pushed = response.Results.Count(result => result.Success);
            requiresRepair |= response.RequiresRepair;
            if (response.Warnings is not null) warnings.AddRange(response.Warnings);
        }

        // A non-null value means an earlier pull stopped midway and continues from there.
        string? cursor = state.PullCursor;
        while (true)
        {
            var page = await _transport.PullAsync(state.LastSyncedAt, cursor, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
            EnsureSuccess(page.Success, "pull");
            EnsureComplete(page.PartialSuccess, page.TableErrors, "pull");
            if (page.Warnings is not null) warnings.AddRange(page.Warnings);
            await _dataSink.ApplyChangesAsync(page.Changes, cancellationToken).ConfigureAwait(false);
            pulled += page.Changes.Count;
            // Cursor is preferred, and NextCursor is used only when Cursor is null.
            cursor = page.Cursor ?? page.NextCursor;
            // LastSyncedAt moves only on the final page, so a resumed pull keeps the same since
            // value. For pages A (hasMore) and B (last), it stays unchanged after A and becomes
            // B.SyncedAt after B.
            state = state with
            {
                PullCursor = cursor,
                LastSyncedAt = page.HasMore ? state.LastSyncedAt : page.SyncedAt
            };
            await _cursorStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
            if (!page.HasMore) break;
            if (string.IsNullOrWhiteSpace(cursor)) throw new InvalidOperationException("Server returned hasMore=true without a pull cursor.");
        }

        // Cleared so the next run starts pulling from LastSyncedAt instead of an old page cursor.
        state = state with { PullCursor = null };
        await _cursorStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
        return new SyncRunResult(bootstrapPages, pushed, pulled, state.LastSyncedAt, requiresRepair, warnings);
    }

    private static void EnsureSuccess(bool success, string operation)
    {
        if (!success) throw new InvalidOperationException($"Server {operation} operation failed.");
    }

    private static void EnsureComplete(bool partialSuccess, IReadOnlyList<SyncTableErrorV1>? tableErrors, string operation)
    {
        // For example, errors for tables a and b give "Server pull was partial: a: x; b: y".
        if (!partialSuccess) return;
        var details = tableErrors is { Count: > 0 }
            ? string.Join("; ", tableErrors.Select(error => $"{error.Table}: {error.Error}"))
            : "one or more tables failed";
        throw new InvalidOperationException($"Server {operation} was partial: {details}");
    }
}
