/*
 * Groups the storage mode with the directories and file paths the application uses.
 */
namespace GalveVex.Core.Models;

public sealed record ApplicationPaths(
    StorageMode Mode,
    string RootDirectory,
    string DataDirectory,
    string LogsDirectory,
    string DatabasePath,
    string PortableFlagPath);
