/*
 * Holds a module's identifier, title and description, with no other state.
 */
namespace GalveVex.Core.Models;

public sealed record ModuleDefinition(string Id, string Title, string Description);
