/*
 * Reads and writes clients and equipment through SqliteDatabase, one connection per call. The find
 * methods bind one LIKE pattern, built by Like, against each text column, so a blank search
 * matches every row, and equipment is always limited to one client. Both save methods trim the
 * name and store "" for null contact, serial or notes, since those columns are NOT NULL. They then
 * pass their insert and update SQL to SaveAsync, which picks one by id and returns the id the
 * caller's record gets back.
 */
using Microsoft.Data.Sqlite;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Storage;

namespace GalveVex.Infrastructure.Workspace;

/// <summary>
/// Clients and their equipment in the local database. A search matches any part of the name,
/// contact or serial and the notes; an empty search lists everything.
/// </summary>
public sealed class SqliteWorkspaceClientStore(SqliteDatabase database) : IWorkspaceClientStore
{
    /// <summary>
    /// SQLite LIKE ignores case for ASCII letters only, and % or _ typed in the search act as
    /// wildcards. Results are ordered by name, then by id for equal names.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceClient>> FindClientsAsync(string search = "", CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteDatabase.Command(connection,
            "SELECT id, name, contact, notes FROM clients WHERE name LIKE $search OR contact LIKE $search OR notes LIKE $search ORDER BY name, id",
            ("$search", Like(search)));
        var clients = new List<WorkspaceClient>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            clients.Add(new WorkspaceClient(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        return clients;
    }

    public async Task<WorkspaceClient> SaveClientAsync(WorkspaceClient client, CancellationToken cancellationToken = default)
    {
        // A null name throws ArgumentNullException; an empty or whitespace name throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(client.Name);
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        var id = await SaveAsync(connection, client.Id,
            "INSERT INTO clients (name, contact, notes) VALUES ($name, $contact, $notes) RETURNING id",
            "UPDATE clients SET name = $name, contact = $contact, notes = $notes WHERE id = $id",
            cancellationToken, ("$name", client.Name.Trim()), ("$contact", client.Contact ?? ""), ("$notes", client.Notes ?? "")).ConfigureAwait(false);
        // Returns a copy with the stored id. Its other fields are the caller's originals, not the
        // trimmed or defaulted values that were written.
        return client with { Id = id };
    }

    public async Task<IReadOnlyList<WorkspaceEquipment>> FindEquipmentAsync(long clientId, string search = "", CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The parentheses keep the client filter applied to every search column.
        await using var command = SqliteDatabase.Command(connection,
            "SELECT id, client_id, name, serial_number, notes FROM equipment WHERE client_id = $client AND (name LIKE $search OR serial_number LIKE $search OR notes LIKE $search) ORDER BY name, id",
            ("$client", clientId), ("$search", Like(search)));
        var equipment = new List<WorkspaceEquipment>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            equipment.Add(new WorkspaceEquipment(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return equipment;
    }

    public async Task<WorkspaceEquipment> SaveEquipmentAsync(WorkspaceEquipment equipment, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(equipment.Name);
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // With foreign keys on, a ClientId that names no client makes SQLite reject the insert or
        // update.
        var id = await SaveAsync(connection, equipment.Id,
            "INSERT INTO equipment (client_id, name, serial_number, notes) VALUES ($client, $name, $serial, $notes) RETURNING id",
            "UPDATE equipment SET client_id = $client, name = $name, serial_number = $serial, notes = $notes WHERE id = $id",
            cancellationToken, ("$client", equipment.ClientId), ("$name", equipment.Name.Trim()), ("$serial", equipment.SerialNumber ?? ""), ("$notes", equipment.Notes ?? "")).ConfigureAwait(false);
        return equipment with { Id = id };
    }

    /// <summary>
    /// Id 0 inserts a new row and returns its id; any other id updates that row.
    /// </summary>
    private static async Task<long> SaveAsync(SqliteConnection connection, long id, string insert, string update, CancellationToken cancellationToken, params (string, object?)[] values)
    {
        await using var command = SqliteDatabase.Command(connection, id == 0 ? insert : update, [.. values, ("$id", id)]);
        // Any non-zero id, negative ones included, takes the update path.
        if (id == 0) return (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        // An update that matches no row throws instead of saving nothing.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
            throw new InvalidOperationException($"Registro {id} não encontrado.");
        return id;
    }

    /// <summary>
    /// null becomes "" and the text is trimmed: "  ab " gives "%ab%", and "" gives "%%", which
    /// matches every row.
    /// </summary>
    private static string Like(string? search) => "%" + (search ?? "").Trim() + "%";
}
