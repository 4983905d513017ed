using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Storage;

/// <summary>
/// Installed mode keeps Data and Logs under %LocalAppData%\GalveVex. Portable mode, chosen when the
/// flag file lies beside the executable, keeps Data beside the executable and Logs inside Data.
/// The folders are created here, since the ApplicationPaths record only holds the strings.
/// </summary>
public sealed class ApplicationPathsProvider : IApplicationPaths
{
    public const string PortableFlagFileName = "GalveVex.portable";

    public ApplicationPathsProvider()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var flag = Path.Combine(baseDirectory, PortableFlagFileName);
        var portable = File.Exists(flag);
        var root = portable ? baseDirectory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVex");
        var data = Path.Combine(root, "Data");
        var logs = portable ? Path.Combine(data, "Logs") : Path.Combine(root, "Logs");
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(logs);
        Current = new ApplicationPaths(portable ? StorageMode.Portable : StorageMode.Installed, root, data, logs, Path.Combine(data, "galvevex.db"), flag);
    }

    public ApplicationPaths Current { get; }
}
