/*
 * Records one action attempt: its actor, confirmation, outcome, message and start and completion
 * times.
 */
namespace GalveVex.Core.Models;

/// <summary>
/// Error is optional and defaults to null.
/// </summary>
public sealed record AuditEntry(
    string ActionId,
    string Title,
    string Actor,
    bool Confirmed,
    bool Success,
    string Message,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string? Error = null);
