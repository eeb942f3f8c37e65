/*
 * Holds one sync run's counts, an optional timestamp, a repair flag and warnings as a positional
 * record.
 */
using System;
using System.Collections.Generic;

namespace GalnoTec.Sync
{
    /// <summary>
    /// Warnings defaults to null rather than an empty list, so readers must null-check it.
    /// </summary>
    public sealed record SyncRunResult(
        int BootstrappedPages,
        int PushedOperations,
        int PulledChanges,
        DateTimeOffset? SyncedAt,
        bool RequiresRepair = false,
        IReadOnlyList<string> Warnings = null);
}
