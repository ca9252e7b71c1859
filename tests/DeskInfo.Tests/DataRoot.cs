/*
 * Creates a unique temporary folder for each instance and writes the fallback preset into its
 * builtin subfolder as syvaza. AppPaths is pointed at a data subfolder beside it, and Dispose
 * deletes the whole tree.
 */
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Config;
using DeskInfo.Core.Presets;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskInfo.Tests;

/// <summary>A scratch data root with a built in folder that ships the fallback preset as syvaza.</summary>
public sealed class DataRoot : IDisposable
{
    public DataRoot()
    {
        var builtIn = Path.Combine(Root, "builtin");
        Directory.CreateDirectory(builtIn);
        File.WriteAllText(Path.Combine(builtIn, "syvaza.deskinfo.json"), PresetJson.Serialize(BuiltInPresets.Fallback()));
        Paths = new AppPaths(Path.Combine(Root, "data"), builtIn);
        Paths.EnsureCreated(false);
    }

    /// <summary>
    /// This initializer runs before the constructor body, so Root is already set there.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "deskinfo-test-" + Guid.NewGuid().ToString("N"));

    public AppPaths Paths { get; }

    public PresetStore NewStore() => new(Paths, NullLogger<PresetStore>.Instance);

    public void Dispose() => Directory.Delete(Root, true);
}
