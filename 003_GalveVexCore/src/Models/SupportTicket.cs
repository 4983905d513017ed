namespace GalveVex.Core.Models;

/// <summary>
/// A support ticket. Timestamps are <see cref="DateTimeOffset"/> rather than
/// <see cref="DateTime"/> so that they keep their offset.
/// </summary>
public sealed record SupportTicket(
    long Id,
    string Title,
    string Description,
    TicketCategory Category,
    TicketPriority Priority,
    TicketStatus Status,
    string Requester,
    string? Assignee,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? DiagnosticAttachmentPath = null);

/// <summary>
/// TicketId links the comment to its ticket by value only. Nothing here checks that the ticket
/// exists, and CreatedAt keeps its own offset, like the ticket timestamps.
/// </summary>
public sealed record TicketComment(
    long Id,
    long TicketId,
    string Author,
    string Body,
    DateTimeOffset CreatedAt);
