/*
 * Runs one sync pass for a device against the core service on protocol 2. It checks the negotiated
 * capabilities, finishes any incomplete bootstrap page by page, pushes one batch of up to 100
 * pending outbox items, then pulls change pages until the server reports no more. Progress is held
 * in the cursor store's state and saved after every bootstrap and pull page, so a later run
 * resumes from the last saved page. Pulled changes are mapped to the V1 shape before the data sink
 * applies them.
 */
namespace GalnoTec.Sync;

using GalnoTec.Contracts;
using System.Linq;
using System.Text.Json;

public sealed class CoreV2SyncWorker : ISyncWorker {
    private ICoreSyncV2Transport coreTransport; private ISyncTransport mappedPushTransport; private ISyncCursorStore cursorStore; private ISyncDataSink dataSink; private IOutboxSource outbox;
    public CoreV2SyncWorker(ICoreSyncV2Transport coreTransport, ISyncTransport mappedPushTransport, ISyncCursorStore cursorStore, ISyncDataSink dataSink, IOutboxSource outbox) { this.coreTransport = coreTransport; this.mappedPushTransport = mappedPushTransport; this.cursorStore = cursorStore; this.dataSink = dataSink; this.outbox = outbox; }
    public async Task<SyncRunResult> RunOnceAsync(string deviceId, CancellationToken cancellationToken = default) {
        // The run stops before loading or saving any state unless protocol 2 is selected with
        // authority enabled and fresh bootstrap is supported.
        var caps = await coreTransport.NegotiateAsync(cancellationToken).ConfigureAwait(false); if (caps.SelectedProtocol != 2 || !caps.AuthorityEnabled) throw new InvalidOperationException("Core Sync V2 is not authoritative for this device."); if (!caps.FreshBootstrapSupported) throw new InvalidOperationException(caps.FreshBootstrapBlocker ?? "Core V2 bootstrap is unavailable.");
        var state = await cursorStore.LoadAsync(cancellationToken).ConfigureAwait(false); int bootstrapPages = 0;
        while (!state.CoreV2BootstrapCompleted) {
            var page = await coreTransport.BootstrapAsync(state.CoreV2BootstrapCursor, 200, cancellationToken).ConfigureAwait(false);
            await dataSink.ApplyBootstrapPageAsync(page.Data, cancellationToken).ConfigureAwait(false);
            bootstrapPages++;
            // The pull cursor takes the bootstrap's core watermark only on the final page, so
            // incremental pulls begin where the snapshot ended.
            state = state with {CoreV2BootstrapCursor=page.Cursor, CoreV2BootstrapCompleted=!page.HasMore, CoreV2Cursor=page.HasMore ? state.CoreV2Cursor : page.CoreWatermark, LastSyncedAt=page.SnapshotAt};
            await cursorStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
            // This check runs after the save, so the page's data and state are already stored when
            // it throws.
            if (page.HasMore && string.IsNullOrWhiteSpace(page.Cursor)) throw new InvalidOperationException("Core V2 bootstrap page has no continuation cursor.");
        }
        // Only one batch is pushed per run, and the pushed count includes only results marked
        // successful.
        int pushed=0;var pending=await outbox.GetPendingAsync(100,cancellationToken).ConfigureAwait(false); if(pending.Count>0){var response=await mappedPushTransport.PushAsync(new(deviceId,pending,state.LastSyncedAt,false),cancellationToken).ConfigureAwait(false);if(!response.Success)throw new InvalidOperationException("Mapped Core V2 push failed.");await outbox.ApplyResultsAsync(response.Results,cancellationToken).ConfigureAwait(false);pushed=response.Results.Count(item=>item.Success);}
        int pulled=0;
        while(true){
            var pulledPage=await coreTransport.PullAsync(state.CoreV2Cursor,state.CoreV2Watermark,100,false,cancellationToken).ConfigureAwait(false);
            if(pulledPage.ProtocolVersion!=2)throw new InvalidOperationException("Invalid Core sync protocol response.");
            // The pulled count uses the raw page's change count, not the mapped list.
            var changes=CoreV2ProjectionMapper.ToV1(pulledPage.Changes);await dataSink.ApplyChangesAsync(changes,cancellationToken).ConfigureAwait(false);pulled+=pulledPage.Changes.Count;
            // The watermark is kept while more pages follow and set to null on the last page.
            state=state with {CoreV2Cursor=pulledPage.NextCursor,CoreV2Watermark=pulledPage.HasMore?pulledPage.Watermark:null};await cursorStore.SaveAsync(state,cancellationToken).ConfigureAwait(false);
            if(!pulledPage.HasMore)break;
            // Stops an endless loop when the next cursor does not grow, for example cursor 50
            // returning next cursor 50.
            if(pulledPage.NextCursor<=pulledPage.Cursor)throw new InvalidOperationException("Core V2 cursor did not advance.");
        }
        return new SyncRunResult(bootstrapPages,pushed,pulled,state.LastSyncedAt,false,null);
    }
}
