/*
 * Immutable reply for one symptom, holding summary, follow-up questions, checks and actions.
 */
namespace GalveVex.Core.Models;

public sealed record AssistantResponse(
    string Symptom,
    string Summary,
    IReadOnlyList<string> Questions,
    IReadOnlyList<string> RecommendedChecks,
    IReadOnlyList<string> SafeActions);
