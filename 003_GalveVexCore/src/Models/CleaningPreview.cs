/*
 * Immutable record bundling a preview's id, mode, items, issues, byte total and an
 * administrator-required flag.
 */
namespace GalveVex.Core.Models;

public sealed record CleaningPreview(
    Guid Id,
    CleaningMode Mode,
    IReadOnlyList<CleaningItem> Items,
    IReadOnlyList<CleaningIssue> Issues,
    long TotalBytes,
    bool RequiresAdministrator);
