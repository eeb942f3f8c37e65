/*
 * Puts sale fiscal obligations that ended as failed or declined back into the queue, but only
 * where the fiscalQueue outbox entry for the same operation is in the Acknowledged state. Matching
 * rows get status queued, cleared error fields and fresh timestamps, and the method returns how
 * many rows changed.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>Точечно возвращает ложный terminal-receipt очереди в повторную отправку.</summary>
public sealed class FiscalObligationRecoveryRepository
{
    private readonly LocalDatabaseConnectionFactory factory;
    public FiscalObligationRecoveryRepository(LocalDatabaseConnectionFactory factory) => this.factory = factory;

    public async Task<int> RetryTerminalAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE fiscal_obligation
SET status='queued',
    next_attempt_at=$now,
    error_code=NULL,
    error_message=NULL,
    updated_at=$now
WHERE operation_type='sale'
  AND status IN ('failed','declined')
  AND EXISTS (
      SELECT 1
      FROM outbox_operation o
      WHERE o.table_name='fiscalQueue'
        AND o.entity_id=fiscal_obligation.operation_id
        AND o.state='Acknowledged'
  );
""";
        // One UTC round-trip timestamp is bound once and used for both the next attempt time and
        // the update time.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
