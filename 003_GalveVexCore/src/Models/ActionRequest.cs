/*
 * Bundles an action's risk, administrator need and affected resources with the delegate that
 * performs it.
 */
namespace GalveVex.Core.Models;

/// <summary>
/// ExecuteAsync's progress reporter parameter is nullable.
/// </summary>
public sealed record ActionRequest(
    string Id,
    string Title,
    string Description,
    ActionRisk Risk,
    bool RequiresAdministrator,
    IReadOnlyList<string> AffectedResources,
    Func<CancellationToken, IProgress<ActionProgress>?, Task<ActionResult>> ExecuteAsync);
