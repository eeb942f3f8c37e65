using System.Security.Cryptography;
using System.Text;

namespace GalnoTec.Sync;

/// <summary>
/// One local change waiting to be pushed. Dependencies name operations that must be acknowledged
/// before this one is sent.
/// </summary>
public sealed record OutboxOperation(
    Guid OperationId,
    string BusinessKey,
    string AggregateKey,
    string Table,
    string Action,
    string EntityId,
    string PayloadJson,
    string PayloadHash,
    IReadOnlyList<Guid> Dependencies,
    OutboxState State,
    int AttemptCount,
    DateTimeOffset NextAttemptAt,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// A new operation: a fresh id, the SHA-256 of the payload as upper-case hex, Pending with no
    /// attempts, created and due now.
    /// </summary>
    public static OutboxOperation Create(
        string table,
        string action,
        string entityId,
        string aggregateKey,
        string payloadJson,
        string businessKey,
        IReadOnlyList<Guid>? dependencies)
    {
        var now = DateTimeOffset.UtcNow;
        return new OutboxOperation(
            Guid.NewGuid(),
            businessKey,
            aggregateKey,
            table,
            action,
            entityId,
            payloadJson,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))),
            dependencies ?? [],
            OutboxState.Pending,
            0,
            now,
            now);
    }
}
