/*
 * Immutable named playbook of ordered automation steps; Enabled is true unless passed false.
 */
namespace GalveVex.Core.Models;

public sealed record AutomationPlaybook(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<AutomationStep> Steps,
    bool Enabled = true);
