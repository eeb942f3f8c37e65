namespace GalnoTec.Sync;

/// <summary>
/// Progress of both sync protocols on one device. V1 keeps text cursors and the last sync time;
/// Core V2 keeps its own bootstrap cursor, a numeric pull cursor and the watermark of an unfinished
/// pull.
/// </summary>
public sealed record SyncCursorState(
    string? BootstrapCursor,
    string? PullCursor,
    DateTimeOffset? LastSyncedAt,
    bool BootstrapCompleted,
    string? CoreV2BootstrapCursor,
    bool CoreV2BootstrapCompleted,
    long CoreV2Cursor,
    long? CoreV2Watermark);
