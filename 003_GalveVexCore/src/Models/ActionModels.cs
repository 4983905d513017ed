namespace GalveVex.Core.Models;

/// <summary>
/// A progress report of a running action; Percent is absent when the step has no measure.
/// </summary>
public sealed record ActionProgress(string Message, double? Percent = null);

public sealed record ActionResult(bool Success, string Message)
{
    public static ActionResult Failed(string message) => new(false, message);
}

/// <summary>
/// What an action will do, shown to the user before it runs.
/// </summary>
public sealed record ActionPreview(
    string Id,
    string Title,
    string Description,
    ActionRisk Risk,
    bool RequiresAdministrator,
    IReadOnlyList<string> AffectedResources);

/// <summary>
/// Confirmed tells whether the user approved the action; CreateRestorePoint asks for a restore point
/// before it runs; Actor names who started it.
/// </summary>
public sealed record ActionExecutionContext(bool Confirmed, bool CreateRestorePoint, string Actor);
