using System.Text.Json;
using DeskInfo.Contracts.Presets;

namespace DeskInfo.Core.Config;

/// <summary>Settings of the service that its clients may change. Presets live in their own files.</summary>
public sealed class ServiceSettings
{
    /// <summary>Used when no preset was chosen yet and when a chosen one is gone.</summary>
    public const string DefaultPresetId = "syvaza";

    public string ActivePresetId { get; set; } = DefaultPresetId;

    public static ServiceSettings Load(string path)
    {
        try
        {
            // A missing, empty or unreadable file gives the defaults, so the service always has an
            // active id to try.
            if (!File.Exists(path)) return new ServiceSettings();
            var s = JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(path), PresetJson.Options);
            return s is null || string.IsNullOrWhiteSpace(s.ActivePresetId) ? new ServiceSettings() : s;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ServiceSettings();
        }
    }

    public void Save(string path) => FileUtil.WriteAtomic(path, JsonSerializer.Serialize(this, PresetJson.Indented));
}
