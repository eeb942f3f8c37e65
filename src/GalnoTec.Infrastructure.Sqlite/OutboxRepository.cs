using System.Text.Json;
using GalnoTec.Sync;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Moves outbox operations through their states: Pending, InFlight while a push holds them,
/// Acknowledged when the server accepted them, Failed with a growing wait before the next attempt.
/// An in-flight row keeps the end of its lease in next_attempt_at.
/// </summary>
public sealed class OutboxRepository
{
    /// <summary>
    /// An in-flight row becomes reclaimable 5 minutes after MarkInFlightAsync.
    /// </summary>
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LongestRetryDelay = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LocalDatabaseConnectionFactory factory;

    public OutboxRepository(LocalDatabaseConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// Returns in-flight rows whose lease has ended to Pending, so a push that never finished is
    /// sent again.
    /// </summary>
    public Task<int> ReclaimExpiredInFlightAsync(DateTimeOffset now, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE outbox_operation SET state = 'Pending' WHERE state = 'InFlight' AND next_attempt_at <= $now;",
            cancellationToken,
            ("$now", SqliteValues.Time(now)));

    /// <summary>
    /// Pending rows and Failed rows whose next attempt is due, by priority then age. A row waits
    /// while any operation it depends on is not Acknowledged, or is not in the outbox at all.
    /// </summary>
    public async Task<IReadOnlyList<OutboxOperation>> GetDispatchableAsync(
        DateTimeOffset now,
        int limit,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An empty dependency array gives json_each no rows, so such an operation is never held
        // back. dependency.value is compared as text with operation_id, so both must use the same
        // Guid format ("D", as the updates here use). InFlight and Acknowledged rows are never
        // returned.
        command.CommandText = """
            SELECT o.operation_id, o.business_key, o.aggregate_key, o.table_name, o.action,
                   o.entity_id, o.payload_json, o.payload_hash, o.dependency_ids_json, o.state,
                   o.attempt_count, o.next_attempt_at, o.created_at
            FROM outbox_operation o
            WHERE (o.state = 'Pending' OR (o.state = 'Failed' AND o.next_attempt_at <= $now))
              AND NOT EXISTS (
                  SELECT 1
                  FROM json_each(o.dependency_ids_json) dependency
                  LEFT JOIN outbox_operation parent ON parent.operation_id = dependency.value
                  WHERE parent.state IS NULL OR parent.state <> 'Acknowledged')
            ORDER BY o.priority, o.created_at
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$now", SqliteValues.Time(now));
        // In SQLite a negative LIMIT means no limit.
        command.Parameters.AddWithValue("$limit", limit);
        var result = new List<OutboxOperation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(new OutboxOperation(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                JsonSerializer.Deserialize<Guid[]>(reader.GetString(8), JsonOptions) ?? [],
                Enum.Parse<OutboxState>(reader.GetString(9)),
                reader.GetInt32(10),
                SqliteValues.ReadTime(reader.GetString(11)),
                SqliteValues.ReadTime(reader.GetString(12))));
        }

        return result;
    }

    /// <summary>
    /// The lease runs from the clock at call time, not from the now passed to the other methods.
    /// The current state is not checked; an unknown id changes nothing.
    /// </summary>
    public Task MarkInFlightAsync(Guid operationId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE outbox_operation SET state = 'InFlight', next_attempt_at = $leaseEnd WHERE operation_id = $id;",
            cancellationToken,
            ("$id", operationId.ToString("D")),
            ("$leaseEnd", SqliteValues.Time(DateTimeOffset.UtcNow + Lease)));

    /// <summary>
    /// next_attempt_at and attempt_count are left as they were.
    /// </summary>
    public Task MarkAcknowledgedAsync(Guid operationId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE outbox_operation SET state = 'Acknowledged', acked_at = $now WHERE operation_id = $id;",
            cancellationToken,
            ("$id", operationId.ToString("D")),
            ("$now", SqliteValues.Time(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Counts the attempt, keeps the error code and moves the next attempt back: 5 s after the
    /// first failure, doubling with each one, at most an hour.
    /// </summary>
    public async Task MarkFailedWithBackoffAsync(
        Guid operationId,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT attempt_count FROM outbox_operation WHERE operation_id = $id;";
        read.Parameters.AddWithValue("$id", operationId.ToString("D"));
        // SQLite returns INTEGER as long. With no such row the method returns early, and the
        // transaction is disposed without writing.
        if (await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not long previous)
        {
            return;
        }

        var attempts = (int)previous + 1;
        // Attempt 1 waits 5 s, attempt 2 10 s, attempt 10 2560 s. Attempt 11 would be 5120 s and
        // is capped at 3600 s. Without the exponent cap at 20, later attempts could overflow
        // TimeSpan before the one-hour cap applies.
        var delay = FirstRetryDelay * Math.Pow(2, Math.Min(attempts - 1, 20));
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE outbox_operation
            SET state = 'Failed', attempt_count = $attempts, last_error_code = $error, next_attempt_at = $next
            WHERE operation_id = $id;
            """;
        update.Parameters.AddWithValue("$id", operationId.ToString("D"));
        update.Parameters.AddWithValue("$attempts", attempts);
        update.Parameters.AddWithValue("$error", (object?)errorMessage ?? DBNull.Value);
        update.Parameters.AddWithValue("$next", SqliteValues.Time(DateTimeOffset.UtcNow + (delay > LongestRetryDelay ? LongestRetryDelay : delay)));
        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each call opens its own connection and returns the number of rows changed. An unknown id
    /// gives 0.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
