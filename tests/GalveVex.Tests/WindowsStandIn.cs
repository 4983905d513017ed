using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

/// <summary>
/// Puts the Windows stand-ins of stubs/windows on this process's PATH and PSModulePath, points
/// GALVEVEX_WINDOWS_STATE at a fresh folder and makes the "C:\" folder that stands in for the
/// system drive.
/// </summary>
public sealed class WindowsStandIn
{
    public WindowsStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "GalveVex.sln"))) root = Path.GetDirectoryName(root)!;
        var stubs = Path.Combine(root, "stubs", "windows");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(stubs, "modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
        Environment.SetEnvironmentVariable("GALVEVEX_WINDOWS_STATE", StateDirectory);
        Directory.CreateDirectory("C:\\");
    }

    public string StateDirectory { get; } = Directory.CreateTempSubdirectory("galvevex-windows-").FullName;

    public void Write(string name, object value) =>
        File.WriteAllText(Path.Combine(StateDirectory, name + ".json"), JsonSerializer.Serialize(value));

    public JsonElement Read(string name) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(StateDirectory, name + ".json"))).RootElement;
}

[CollectionDefinition("Windows")]
public sealed class WindowsCollection : ICollectionFixture<WindowsStandIn>;

/// <summary>
/// The program's paths, pointed at a fresh temporary folder.
/// </summary>
public sealed class TemporaryPaths : IApplicationPaths
{
    public TemporaryPaths()
    {
        var root = Directory.CreateTempSubdirectory("galvevex-data-").FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "Data")).FullName;
        Current = new ApplicationPaths(StorageMode.Installed, root, data, Path.Combine(root, "Logs"), Path.Combine(data, "galvevex.db"), Path.Combine(root, "portable.flag"));
    }

    public ApplicationPaths Current { get; }
}
