using System;
using System.Collections.Generic;

namespace GalnoTec.ServerClient;

/// <summary>
/// Wake-up signal telling the sync side which tables of a device need syncing.
/// </summary>
public sealed record SyncWakeUpEvent(
    string DeviceId,
    IReadOnlyList<string> Tables,
    DateTimeOffset Timestamp);
