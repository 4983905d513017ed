/*
 * Two immutable records holding diagnostic event entries and disk details; only an event's
 * creation time is nullable.
 */
namespace GalveVex.Core.Models;

public sealed record DiagnosticEventInfo(
    DateTimeOffset? TimeCreated,
    string Provider,
    int Id,
    string Level,
    string Message);

public sealed record DiagnosticDiskInfo(
    string Model,
    string Status,
    long SizeBytes,
    string SerialNumber);
