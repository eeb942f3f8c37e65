/*
 * Declares an async stream of SyncWakeUpEvent values that callers read until cancellation.
 */
namespace GalnoTec.ServerClient;

public interface ISyncWakeUpSource
{
    IAsyncEnumerable<SyncWakeUpEvent> ListenAsync(CancellationToken cancellationToken = default);
}
