/*
 * Immutable record pairing a location string with a message, compared by value.
 */
namespace GalveVex.Core.Models;

public sealed record CleaningIssue(string Location, string Message);
