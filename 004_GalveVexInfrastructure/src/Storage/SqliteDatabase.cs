/*
 * Hands out open connections to the program's SQLite file and makes sure the schema exists before
 * the first one is used. Every OpenAsync call opens a new connection with foreign-key enforcement
 * on. The first call runs the schema script under a semaphore, after which a flag lets later calls
 * skip it. Command builds a parameterized command on a given connection. Callers own and dispose
 * both the connection and the command.
 */
using Microsoft.Data.Sqlite;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Storage;

/// <summary>
/// The program's local SQLite database at ApplicationPaths.DatabasePath. The schema is created
/// the first time a connection is opened, when its tables are absent.
/// </summary>
public sealed class SqliteDatabase(IApplicationPaths paths)
{
    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so running the script over an existing
    /// database changes nothing. Existing tables are not altered to match it.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS clients (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            contact TEXT NOT NULL,
            notes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS equipment (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            client_id INTEGER NOT NULL REFERENCES clients(id),
            name TEXT NOT NULL,
            serial_number TEXT NOT NULL,
            notes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS audit_entries (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            action_id TEXT NOT NULL,
            title TEXT NOT NULL,
            actor TEXT NOT NULL,
            confirmed INTEGER NOT NULL,
            success INTEGER NOT NULL,
            message TEXT NOT NULL,
            started_at TEXT NOT NULL,
            completed_at TEXT NOT NULL,
            error TEXT);
        CREATE TABLE IF NOT EXISTS tickets (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            title TEXT NOT NULL,
            description TEXT NOT NULL,
            category TEXT NOT NULL,
            priority TEXT NOT NULL,
            status TEXT NOT NULL,
            requester TEXT NOT NULL,
            assignee TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            diagnostic_attachment_path TEXT);
        CREATE TABLE IF NOT EXISTS ticket_comments (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            ticket_id INTEGER NOT NULL REFERENCES tickets(id),
            author TEXT NOT NULL,
            body TEXT NOT NULL,
            created_at TEXT NOT NULL);
        """;

    /// <summary>
    /// Lets only one caller run the schema script at a time. _schemaReady records that the script
    /// has succeeded.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    private bool _schemaReady;

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        // Creates the database folder when it's missing, since SQLite creates the file but not its
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.Current.DatabasePath)!);
        // ForeignKeys = true turns on enforcement for this connection. A REFERENCES column
        // pointing at a missing row then makes the insert or update fail.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = paths.Current.DatabasePath, ForeignKeys = true }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Fast path once any earlier call has created the schema.
        if (_schemaReady) return connection;
        await _schemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, so a caller that waited behind the first one finds
            // the script done and skips it.
            if (!_schemaReady)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = Schema;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // Set only after the script succeeds. If it throws, the flag stays false and the
                // next OpenAsync runs the script again.
                _schemaReady = true;
            }
        }
        finally { _schemaGate.Release(); }
        return connection;
    }

    /// <summary>
    /// Parameter names carry their $ prefix, as in the SQL text. A null value is bound as
    /// DBNull.Value so it is stored as SQL NULL.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
