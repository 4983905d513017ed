/*
 * Immutable result pairing a success flag and message with a list of output strings.
 */
namespace GalveVex.Core.Models;

public sealed record AutomationRunResult(bool Success, string Message, IReadOnlyList<string> Outputs);
