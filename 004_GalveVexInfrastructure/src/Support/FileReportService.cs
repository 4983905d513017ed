/*
 * Exports every ticket from the ticket service to a CSV or indented JSON file at a caller-supplied
 * absolute path, and returns the normalized full path. Both exports validate the destination
 * first, which also creates its directory, so a bad path fails before any tickets are read.
 */
using System.Text;
using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Support;

public sealed class FileReportService(ITicketService ticketService) : IReportService
{
    public async Task<string> ExportTicketsCsvAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        var path = ValidateDestination(destinationPath, ".csv");
        var tickets = await ticketService.GetTicketsAsync(cancellationToken).ConfigureAwait(false);
        // Fields are separated by semicolons and rows end with CRLF, and this header's column
        // order must match the AppendJoin field order below.
        var builder = new StringBuilder("Id;Título;Categoria;Prioridade;Status;Solicitante;Criado;Atualizado;Anexo\r\n");
        foreach (var t in tickets)
        {
            // Text fields are quoted, while Id and the round-trip "O" timestamps are written bare,
            // and a null attachment path becomes an empty quoted field.
            builder.AppendJoin(';', t.Id, Quote(t.Title), Quote(t.Category.ToString()), Quote(t.Priority.ToString()), Quote(t.Status.ToString()), Quote(t.Requester), t.CreatedAt.ToString("O"), t.UpdatedAt.ToString("O"), Quote(t.DiagnosticAttachmentPath ?? "")).Append("\r\n");
        }
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
        return path;
    }

    public async Task<string> ExportTicketsJsonAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        var path = ValidateDestination(destinationPath, ".json");
        var tickets = await ticketService.GetTicketsAsync(cancellationToken).ConfigureAwait(false);
        // File.Create overwrites any existing file at this path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, tickets, new JsonSerializerOptions { WriteIndented = true }, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static string ValidateDestination(string value, string extension)
    {
        // The extension check ignores case, so C:\out\t.CSV passes, while a relative path like
        // out\t.csv is rejected.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || !value.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Informe um caminho absoluto com extensão {extension}.", nameof(value));
        var fullPath = Path.GetFullPath(value);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return fullPath;
    }
    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
