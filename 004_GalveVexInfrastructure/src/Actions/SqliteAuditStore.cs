using System.Globalization;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Storage;

namespace GalveVex.Infrastructure.Actions;

/// <summary>
/// The audit log of every action run, in the local database; the newest entries come first.
/// </summary>
public sealed class SqliteAuditStore(SqliteDatabase database) : IAuditStore
{
    public async Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteDatabase.Command(connection,
            "INSERT INTO audit_entries (action_id, title, actor, confirmed, success, message, started_at, completed_at, error) VALUES ($action, $title, $actor, $confirmed, $success, $message, $started, $completed, $error)",
            ("$action", entry.ActionId), ("$title", entry.Title), ("$actor", entry.Actor), ("$confirmed", entry.Confirmed), ("$success", entry.Success),
            ("$message", entry.Message), ("$started", entry.StartedAt.ToString("O")), ("$completed", entry.CompletedAt.ToString("O")), ("$error", entry.Error));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AuditEntry>> GetRecentAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteDatabase.Command(connection,
            "SELECT action_id, title, actor, confirmed, success, message, started_at, completed_at, error FROM audit_entries ORDER BY id DESC LIMIT $limit",
            ("$limit", Math.Max(0, limit)));
        var entries = new List<AuditEntry>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            entries.Add(new AuditEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture), DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                reader.IsDBNull(8) ? null : reader.GetString(8)));
        }
        return entries;
    }
}
