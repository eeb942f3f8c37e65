/*
 * Writes one outbox row through the caller's connection and transaction, so the row commits or
 * rolls back with the caller's other writes. Dependencies are serialized to JSON in a single
 * column, and both timestamps go through SqliteValues.Time. The result tells whether a row was
 * actually inserted.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GalnoTec.Sync;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Inserts an outbox operation and its causal dependencies into the provided
/// business transaction. Callers are required to pass the same transaction.
/// </summary>
public static class AtomicOutboxWriter
{
    /// <summary>
    /// Web defaults give camelCase names; the instance is shared so the options are built once.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<bool> EnqueueAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OutboxOperation operation,
        int priority = 100,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command that runs without the connection's pending
        // transaction, and setting it also ties this insert to the caller's commit.
        command.Transaction = transaction;
        // ON CONFLICT DO NOTHING turns a constraint clash, such as a repeated operation id, into
        // zero affected rows instead of an exception.
        command.CommandText = @"INSERT INTO outbox_operation (
    operation_id, business_key, aggregate_key, table_name, action, entity_id,
    payload_json, payload_hash, dependency_ids_json, state, priority,
    attempt_count, next_attempt_at, created_at)
VALUES (
    $operationId, $businessKey, $aggregateKey, $table, $action, $entityId,
    $payload, $hash, $dependencies, $state, $priority,
    $attempts, $nextAttemptAt, $createdAt)
ON CONFLICT DO NOTHING;";
        // The "D" format gives the 36-character hyphenated form.
        command.Parameters.AddWithValue("$operationId", operation.OperationId.ToString("D"));
        command.Parameters.AddWithValue("$businessKey", operation.BusinessKey);
        command.Parameters.AddWithValue("$aggregateKey", operation.AggregateKey);
        command.Parameters.AddWithValue("$table", operation.Table);
        command.Parameters.AddWithValue("$action", operation.Action);
        command.Parameters.AddWithValue("$entityId", operation.EntityId);
        command.Parameters.AddWithValue("$payload", operation.PayloadJson);
        command.Parameters.AddWithValue("$hash", operation.PayloadHash);
        command.Parameters.AddWithValue("$dependencies", JsonSerializer.Serialize(operation.Dependencies, JsonOptions));
        command.Parameters.AddWithValue("$state", operation.State.ToString());
        command.Parameters.AddWithValue("$priority", priority);
        command.Parameters.AddWithValue("$attempts", operation.AttemptCount);
        command.Parameters.AddWithValue("$nextAttemptAt", SqliteValues.Time(operation.NextAttemptAt));
        command.Parameters.AddWithValue("$createdAt", SqliteValues.Time(operation.CreatedAt));
        var rows = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Returns true for a new row and false when the conflict clause skipped the insert.
        return rows == 1;
    }
}
