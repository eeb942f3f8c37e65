using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Opens connections to one local database file. Foreign keys are switched on for every
/// connection, because the schema's ON DELETE CASCADE rules rely on them.
/// </summary>
public sealed class LocalDatabaseConnectionFactory
{
    private readonly string connectionString;

    public LocalDatabaseConnectionFactory(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true
        }.ToString();
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
