/*
 * Declares immutable records, compared by value, that carry support data: ticket requests,
 * software and machine inventory, workspace tools and the outcome of a diagnostic run.
 */
namespace GalveVex.Core.Models;

public sealed record CreateTicketRequest(
    string Title,
    string Description,
    TicketCategory Category,
    TicketPriority Priority,
    string Requester);

/// <summary>
/// Every property is nullable, so consumers must handle entries where any field is absent.
/// </summary>
public sealed record SoftwareInfo(
    string? Name,
    string? Version,
    string? Publisher,
    string? InstallLocation,
    string? Source);

public sealed record SoftwareUpgradeSummary(
    int Count,
    string? Message,
    IReadOnlyList<string> Packages);

public sealed record ComputerDetail(
    string Label,
    string? Value);

public sealed record ComputerInventory(
    DateTimeOffset CollectedAt,
    IReadOnlyList<ComputerDetail> Details,
    IReadOnlyList<string> Warnings);

public sealed record WorkspaceTool(
    string Id,
    string Name,
    string? Description);

/// <summary>
/// ExitCode is nullable, so a run can be reported without an exit code alongside the Cancelled and
/// TimedOut flags.
/// </summary>
public sealed record DiagnosticCompletion(
    int? ExitCode,
    bool Cancelled,
    bool TimedOut,
    string Output,
    string? Message,
    TimeSpan Duration);
