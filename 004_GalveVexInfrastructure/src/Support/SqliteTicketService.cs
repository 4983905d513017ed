/*
 * Stores support tickets and their comments in SQLite and returns them as model records. Each
 * public method opens its own connection, and the private helpers run on that same connection.
 * UpdateTicketAsync applies a SET clause and throws KeyNotFoundException when no ticket has the
 * id. GetTicketAsync reads one row back through ReadTicket. Times are written as round-trip "O"
 * text and read back through ParseTime, enums are stored by name and read back through Enum.Parse,
 * and every write that changes a ticket also stamps its updated_at.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Storage;

namespace GalveVex.Infrastructure.Support;

/// <summary>
/// Support tickets and their comments in the local database. Category, priority and status are
/// stored by their enum names; the diagnostic attachment is a JSON file under Data/Diagnostics.
/// </summary>
public sealed class SqliteTicketService(SqliteDatabase database, IDiagnosticService diagnostics, IApplicationPaths paths) : ITicketService
{
    /// <summary>
    /// This order fixes the indexes ReadTicket reads by: 0 is id, 7 is assignee and 10 is the
    /// attachment path.
    /// </summary>
    private const string TicketColumns = "id, title, description, category, priority, status, requester, assignee, created_at, updated_at, diagnostic_attachment_path";

    public async Task<IReadOnlyList<SupportTicket>> GetTicketsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest first, by descending id.
        await using var command = SqliteDatabase.Command(connection, $"SELECT {TicketColumns} FROM tickets ORDER BY id DESC");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var tickets = new List<SupportTicket>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) tickets.Add(ReadTicket(reader));
        return tickets;
    }

    public async Task<SupportTicket> CreateAsync(CreateTicketRequest request, CancellationToken cancellationToken = default)
    {
        // Title and requester must have non-whitespace text. A null description is stored as "".
        if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Informe o título do chamado.");
        if (string.IsNullOrWhiteSpace(request.Requester)) throw new ArgumentException("Informe o solicitante do chamado.");
        // One timestamp fills both created_at and updated_at, so a new ticket has them equal.
        var now = DateTimeOffset.Now.ToString("O");
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A new ticket starts as Aberto. Assignee and diagnostic_attachment_path are left NULL.
        await using var command = SqliteDatabase.Command(connection,
            "INSERT INTO tickets (title, description, category, priority, status, requester, created_at, updated_at) VALUES ($title, $description, $category, $priority, $status, $requester, $now, $now) RETURNING id",
            ("$title", request.Title.Trim()), ("$description", request.Description ?? ""), ("$category", request.Category.ToString()), ("$priority", request.Priority.ToString()),
            ("$status", TicketStatus.Aberto.ToString()), ("$requester", request.Requester.Trim()), ("$now", now));
        // RETURNING id makes the insert yield the new row's id as a single long.
        var id = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        // Read back so the returned ticket carries exactly what was stored, including the parsed
        // times.
        return await GetTicketAsync(connection, id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TicketComment>> GetCommentsAsync(long ticketId, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Ordered by id, which is insertion order. An unknown ticket id gives an empty list, not
        // an error.
        await using var command = SqliteDatabase.Command(connection,
            "SELECT id, ticket_id, author, body, created_at FROM ticket_comments WHERE ticket_id = $ticket ORDER BY id", ("$ticket", ticketId));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var comments = new List<TicketComment>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            comments.Add(new TicketComment(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), ParseTime(reader.GetString(4))));
        return comments;
    }

    public async Task<TicketComment> AddCommentAsync(long ticketId, string author, string body, CancellationToken cancellationToken = default)
    {
        // Only the body is checked; the author is stored as given.
        if (string.IsNullOrWhiteSpace(body)) throw new ArgumentException("Informe o comentário.");
        var now = DateTimeOffset.Now;
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Touching updated_at first doubles as the existence check: an unknown ticket throws
        // KeyNotFoundException before any comment is written.
        await UpdateTicketAsync(connection, ticketId, "updated_at = $now", cancellationToken, ("$now", now.ToString("O"))).ConfigureAwait(false);
        await using var command = SqliteDatabase.Command(connection,
            "INSERT INTO ticket_comments (ticket_id, author, body, created_at) VALUES ($ticket, $author, $body, $now) RETURNING id",
            ("$ticket", ticketId), ("$author", author), ("$body", body.Trim()), ("$now", now.ToString("O")));
        var id = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        // Built in memory from the same trimmed body and time that were stored, rather than read
        // back.
        return new TicketComment(id, ticketId, author, body.Trim(), now);
    }

    public async Task<SupportTicket> SetStatusAsync(long ticketId, TicketStatus status, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // An unknown id throws from this update before the read-back.
        await UpdateTicketAsync(connection, ticketId, "status = $status, updated_at = $now", cancellationToken,
            ("$status", status.ToString()), ("$now", DateTimeOffset.Now.ToString("O"))).ConfigureAwait(false);
        return await GetTicketAsync(connection, ticketId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the current diagnostic snapshot beside the data and attaches its path to the ticket.
    /// </summary>
    public async Task<string> CollectDiagnosticsAsync(long ticketId, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Used only for its throw on an unknown ticket, which happens before the snapshot is taken
        // or a file is written.
        await GetTicketAsync(connection, ticketId, cancellationToken).ConfigureAwait(false);
        var snapshot = await diagnostics.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var folder = Directory.CreateDirectory(Path.Combine(paths.Current.DataDirectory, "Diagnostics")).FullName;
        // The name comes from the ticket id and local time to the second. A second collection for
        // the same ticket within that second gets the same name, and File.Create replaces the
        // earlier file.
        var path = Path.Combine(folder, $"ticket-{ticketId}-{DateTime.Now:yyyyMMddHHmmss}.json");
        // The using block closes the stream before the path is stored, so the file is complete by
        // the time the ticket points at it.
        await using (var stream = File.Create(path))
            await JsonSerializer.SerializeAsync(stream, snapshot, new JsonSerializerOptions { WriteIndented = true }, cancellationToken).ConfigureAwait(false);
        await UpdateTicketAsync(connection, ticketId, "diagnostic_attachment_path = $path, updated_at = $now", cancellationToken,
            ("$path", path), ("$now", DateTimeOffset.Now.ToString("O"))).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// assignments goes into the SQL text as is, so the callers here pass fixed SET clauses and
    /// bind every value as a parameter. $id is appended after the caller's values. Zero changed
    /// rows means no ticket has that id.
    /// </summary>
    private static async Task UpdateTicketAsync(SqliteConnection connection, long ticketId, string assignments, CancellationToken cancellationToken, params (string, object?)[] values)
    {
        await using var command = SqliteDatabase.Command(connection, $"UPDATE tickets SET {assignments} WHERE id = $id", [.. values, ("$id", ticketId)]);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0) throw NotFound(ticketId);
    }

    private static async Task<SupportTicket> GetTicketAsync(SqliteConnection connection, long ticketId, CancellationToken cancellationToken)
    {
        await using var command = SqliteDatabase.Command(connection, $"SELECT {TicketColumns} FROM tickets WHERE id = $id", ("$id", ticketId));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // No row means the id is unknown, and KeyNotFoundException is thrown.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? ReadTicket(reader) : throw NotFound(ticketId);
    }

    /// <summary>
    /// Category, priority and status are parsed from their stored names; text that names no member
    /// makes Enum.Parse throw. Assignee and attachment path may be NULL.
    /// </summary>
    private static SupportTicket ReadTicket(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetString(1), reader.GetString(2), Enum.Parse<TicketCategory>(reader.GetString(3)), Enum.Parse<TicketPriority>(reader.GetString(4)),
        Enum.Parse<TicketStatus>(reader.GetString(5)), reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
        ParseTime(reader.GetString(8)), ParseTime(reader.GetString(9)), reader.IsDBNull(10) ? null : reader.GetString(10));

    /// <summary>
    /// Reads "O" text back with its stored offset. For example, a value ending in -03:00 keeps that
    /// offset.
    /// </summary>
    private static DateTimeOffset ParseTime(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);

    private static KeyNotFoundException NotFound(long ticketId) => new($"Chamado #{ticketId} não encontrado.");
}
