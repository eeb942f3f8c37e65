/*
 * Seven outbox states with fixed integer values, starting at Pending.
 */
namespace GalnoTec.Sync;

public enum OutboxState
{
    Pending = 0,
    InFlight = 1,
    Acknowledged = 2,
    Failed = 3,
    Suspended = 4,
    Dead = 5,
    Blocked = 6
}
