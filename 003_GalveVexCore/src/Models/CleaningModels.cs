/*
 * Immutable records: options choosing mode, scopes and optional locations (null when omitted),
 * plus items with byte size and UTC timestamps.
 */
namespace GalveVex.Core.Models;

public sealed record CleaningOptions(CleaningMode Mode, IReadOnlyList<CleaningScope> Scopes, IReadOnlyList<string>? Locations = null);
public sealed record CleaningItem(string Location, long Bytes, string Reason, CleaningScope Scope, DateTime LastWriteTimeUtc, DateTime CreationTimeUtc);
