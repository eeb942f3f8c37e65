/*
 * Creates a fresh migrated SQLite database in a new temporary directory per call. Two extension
 * helpers run raw SQL against it, each opening and disposing its own connection.
 */
using GalnoTec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Tests;

/// <summary>A migrated database in a new file of its own.</summary>
internal static class TestDatabase
{
    /// <summary>
    /// Each call makes a new, uniquely named directory, so tests never share a database file.
    /// </summary>
    public static string NewPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("galnotec-").FullName, "local.db");

    public static async Task<LocalDatabaseConnectionFactory> CreateAsync()
    {
        var factory = new LocalDatabaseConnectionFactory(NewPath());
        // Migrating before returning guarantees the schema exists for the sinks and stores.
        await new LocalDatabaseMigrator(factory).MigrateAsync();
        return factory;
    }

    /// <summary>
    /// Parameters are name/value pairs whose names match the placeholders in the SQL, such as
    /// "$id".
    /// </summary>
    public static async Task ExecuteAsync(this LocalDatabaseConnectionFactory factory, string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there are no rows. SQLite integers
    /// come back as long, which is why callers compare with 4L or 0L.
    /// </summary>
    public static async Task<object?> ScalarAsync(this LocalDatabaseConnectionFactory factory, string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return await command.ExecuteScalarAsync();
    }
}
