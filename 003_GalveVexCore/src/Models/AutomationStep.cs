/*
 * Describes one automation step, its action kind, and whether it needs confirmation.
 */
namespace GalveVex.Core.Models;

public sealed record AutomationStep(
    string Id,
    string Name,
    AutomationActionKind Action,
    bool RequiresConfirmation);
