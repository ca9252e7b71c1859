using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Config;
using Microsoft.Extensions.Logging;

namespace DeskInfo.Core.Presets;

/// <summary>
/// Its message is shown to the client as is, so it is worded for people and may hold several
/// validation lines.
/// </summary>
public sealed class PresetStoreException(string message) : Exception(message);

/// <summary>
/// Loads presets from the built in folder and the presets folder.
///
/// The file name decides the id. A regular preset file with the same id
/// as a built in preset overrides it, which is what Reset deletes again.
/// </summary>
public sealed class PresetStore
{
    /// <summary>
    /// Modified is only set on a built in entry whose preset comes from a regular file that
    /// overrides it. ShippedPath then keeps the built in file, which Reset leaves in place and
    /// shipping mode writes into.
    /// </summary>
    private sealed record Entry(
        Preset Preset,
        bool BuiltIn,
        string Path,
        bool Modified = false,
        string? ShippedPath = null);

    /// <summary>
    /// Files with this double extension get their id from the part before it, so "a.deskinfo.json"
    /// has the id "a" and not "a.deskinfo".
    /// </summary>
    private const string PresetExtension = PresetJson.FileExtension;

    private readonly AppPaths _paths;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private int _revision;
    private Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private List<string> _problems = [];
    private ServiceSettings _settings = new();
    private string _fingerprint = string.Empty;

    public PresetStore(AppPaths paths, ILogger<PresetStore> log)
    {
        _paths = paths;
        _log = log;
        // The revision starts at a value from 0 to 65535 taken from the clock, so a restarted
        // service is unlikely to repeat the number a client last saw and clients notice the
        // change.
        _revision = Environment.TickCount & 0xFFFF;
        lock (_gate) Reload();
    }

    /// <summary>Bumped whenever presets or settings changed for the service.</summary>
    public int Revision => Volatile.Read(ref _revision);

    /// <summary>Picks up changes made by another process.</summary>
    public void Refresh()
    {
        lock (_gate)
        {
            // The fingerprint compares paths, sizes and write times only, so a change that keeps
            // all three is not picked up.
            if (Fingerprint() == _fingerprint) return;

            Reload();
            // The revision is only bumped after a real reload, so polling Refresh does not make
            // clients fetch again.
            Interlocked.Increment(ref _revision);
            _log.LogInformation("Preset files changed on disk, reloaded ({Count} presets).", _entries.Count);
        }
    }

    public PresetList List() { lock (_gate) return BuildList(); }

    public PresetReply Get(string id)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
                throw new PresetStoreException($"There is no preset '{id}'.");

            return new PresetReply(PresetJson.Clone(entry.Preset), entry.BuiltIn, entry.Modified);
        }
    }

    public Preset GetActive()
    {
        // Without any loaded preset the fallback is returned, so a caller always gets a preset.
        // Cloning keeps callers from changing the stored instance.
        lock (_gate) return PresetJson.Clone(ActiveEntry()?.Preset ?? BuiltInPresets.Fallback());
    }

    public string ActiveId { get { lock (_gate) return ActiveEntry()?.Preset.Id ?? string.Empty; } }

    public SaveReply Save(Preset preset, string actor)
    {
        lock (_gate)
        {
            var clean = Prepare(preset);
            // An empty id means a new preset, and its id is derived from the name and made unique.
            if (clean.Id.Length == 0) clean.Id = UniqueId(clean.Name);
            var wasBuiltIn = _entries.TryGetValue(clean.Id, out var old) && old.BuiltIn;

            // A change of a built in preset goes to the presets folder, so the
            // built in file keeps the shipped version for Reset. In shipping mode
            // it goes into the shipped file itself.
            Write(clean, PathFor(clean.Id));

            var action = !wasBuiltIn
                ? "saved"
                : _paths.ShippingMode
                    ? "saved into the shipped file"
                    : "saved as changed built in preset";
            _log.LogInformation("Preset '{Id}' {What} by {Actor}.", clean.Id, action, actor);
            return new SaveReply(clean.Id, BuildList());
        }
    }

    /// <summary>Drops the change of a built in preset and brings the shipped version back.</summary>
    public PresetList Reset(string id, string actor)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
                throw new PresetStoreException($"There is no preset '{id}'.");
            if (!entry.BuiltIn)
                throw new PresetStoreException("Only built in presets can be reset. Own presets can be deleted.");
            if (!entry.Modified)
                throw new PresetStoreException("This preset is not changed on this computer.");

            // Only the override file is deleted. Reload then finds the built in file alone and
            // loads the shipped version again.
            File.Delete(entry.Path);
            Reload();
            Interlocked.Increment(ref _revision);
            _log.LogInformation("Preset '{Id}' reset to the shipped version by {Actor}.", id, actor);
            return BuildList();
        }
    }

    public SaveReply Import(Preset preset, bool activate, string actor)
    {
        lock (_gate)
        {
            var clean = Prepare(preset);

            // Only change the id when it is empty or already taken.
            if (clean.Id.Length == 0 || _entries.ContainsKey(clean.Id))
                clean.Id = UniqueId(clean.Id.Length > 0 ? clean.Id : clean.Name);

            Write(clean, PathFor(clean.Id));
            _log.LogInformation("Preset '{Id}' imported by {Actor}.", clean.Id, actor);
            // Write has already reloaded, so the new id is in _entries when it is activated.
            if (activate) SetActive(clean.Id, actor);

            return new SaveReply(clean.Id, BuildList());
        }
    }

    public PresetList Delete(string id, string actor)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
                throw new PresetStoreException($"There is no preset '{id}'.");
            if (entry.BuiltIn)
                throw new PresetStoreException("Built in presets cannot be deleted. Reset brings back the shipped version.");

            File.Delete(entry.Path);
            // The choice goes back to the default id, so the settings never point at a deleted
            // file. ActiveEntry would still find another preset, but clients would see a stale id.
            if (_settings.ActivePresetId == id)
            {
                _settings.ActivePresetId = ServiceSettings.DefaultPresetId;
                _settings.Save(_paths.SettingsFile);
            }
            Reload();
            Interlocked.Increment(ref _revision);
            _log.LogInformation("Preset '{Id}' deleted by {Actor}.", id, actor);
            return BuildList();
        }
    }

    public PresetList Activate(string id, string actor)
    {
        lock (_gate)
        {
            if (!_entries.ContainsKey(id))
                throw new PresetStoreException($"There is no preset '{id}'.");

            SetActive(id, actor);
            return BuildList();
        }
    }

    private void SetActive(string id, string actor)
    {
        _settings.ActivePresetId = id;
        _settings.Save(_paths.SettingsFile);
        // Settings were saved by this process, so the fingerprint is taken again and the next
        // Refresh does not reload for its own write.
        _fingerprint = Fingerprint();
        Interlocked.Increment(ref _revision);
        _log.LogInformation("Preset '{Id}' activated by {Actor}.", id, actor);
    }

    /// <summary>Clean copy that is fit to be validated and written.</summary>
    private static Preset Prepare(Preset preset)
    {
        var clean = PresetJson.Clone(preset);
        PresetJson.Normalize(clean);
        // The format is always set to the current one whatever the input said, so written files
        // carry the current format.
        clean.Format = Preset.CurrentFormat;
        clean.Name = clean.Name.Trim();

        var problems = PresetValidator.Validate(clean);
        if (problems.Count > 0)
            throw new PresetStoreException(string.Join(Environment.NewLine, problems));

        return clean;
    }

    /// <summary>
    /// Where a change goes. A regular preset or an already changed built in preset
    /// is written into the file it already has. An unchanged built in preset gets
    /// its own file in the presets folder, while the built in file keeps the shipped
    /// version so Reset can bring it back. In shipping mode a built in preset is
    /// written into the shipped file.
    /// </summary>
    private string PathFor(string id)
    {
        if (_entries.TryGetValue(id, out var existing))
        {
            // ShippedPath is only set on a modified built in entry. An unchanged one has the
            // shipped file as its Path.
            if (existing.BuiltIn && _paths.ShippingMode)
                return existing.ShippedPath ?? existing.Path;
            if (!existing.BuiltIn || existing.Modified)
                return existing.Path;
        }
        return Path.Combine(_paths.PresetsDir, $"{id}.json");
    }

    private void Write(Preset preset, string path)
    {
        FileUtil.WriteAtomic(path, PresetJson.Serialize(preset));
        // A reload after each write keeps _entries, problems and the fingerprint in step with the
        // disk.
        Reload();
        Interlocked.Increment(ref _revision);
    }

    private Entry? ActiveEntry()
    {
        // The order is chosen id, then default id, then the first built in preset by name, so a
        // missing or broken choice still gives an active preset while any preset loads.
        if (_entries.TryGetValue(_settings.ActivePresetId, out var entry)) return entry;
        if (_entries.TryGetValue(ServiceSettings.DefaultPresetId, out entry)) return entry;
        return _entries.Values
            .OrderBy(e => e.BuiltIn ? 0 : 1).ThenBy(e => e.Preset.Name, StringComparer.CurrentCultureIgnoreCase)
            .FirstOrDefault();
    }

    private PresetList BuildList()
    {
        var entries = _entries.Values
            .OrderBy(e => e.BuiltIn ? 0 : 1)
            .ThenBy(e => e.Preset.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => new PresetEntry(e.Preset.Id, e.Preset.Name, e.Preset.Description, e.BuiltIn, e.Modified))
            .ToList();
        // The problems list is copied, so the reply does not share the list the next Reload
        // replaces.
        return new PresetList(ActiveEntry()?.Preset.Id ?? string.Empty, entries, [.. _problems], Revision, _paths.ShippingMode);
    }

    private string UniqueId(string from)
    {
        var baseId = Slug(from);
        var id = baseId;
        var n = 2;
        while (_entries.ContainsKey(id)) id = $"{baseId}-{n++.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        return id;
    }

    internal static string Slug(string text)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits accented letters into base letter and mark, and the marks are dropped, so
        // "Café Ü" becomes "cafe-u".
        foreach (var ch in text.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
        {
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(ch);
            else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            // The slug is cut at 50 characters. A trailing '-' left by the cut is removed below.
            if (sb.Length >= 50) break;
        }
        var slug = sb.ToString().Trim('-');
        // Text with no usable letters or digits, such as an empty name, gives "preset".
        return slug.Length == 0 ? "preset" : slug;
    }

    // ---------------- Loading ----------------

    private void Reload()
    {
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var problems = new List<string>();

        // Built in files are loaded first, so that regular files with the same id are checked
        // against them.
        foreach (var file in JsonFiles(_paths.BuiltInPresets))
            Load(file, builtIn: true, allowOverride: false, entries, problems);

        foreach (var file in JsonFiles(_paths.PresetsDir))
            Load(file, builtIn: false, allowOverride: !_paths.ShippingMode, entries, problems);

        _entries = entries;
        _problems = problems;
        // Settings are read again in each reload, so a change by another process to the active id
        // is picked up as well.
        _settings = ServiceSettings.Load(_paths.SettingsFile);
        _fingerprint = Fingerprint();

        foreach (var problem in problems)
            _log.LogWarning("Preset file skipped: {Problem}", problem);
    }

    /// <summary>
    /// <paramref name="allowOverride"/> lets a regular file replace an unchanged built in
    /// preset with the same id. It is off in shipping mode, where changes go into the shipped file.
    /// </summary>
    private static void Load(string file, bool builtIn, bool allowOverride, Dictionary<string, Entry> entries, List<string> problems)
    {
        var id = IdOf(file);
        var where = (builtIn ? "built in " : string.Empty) + Path.GetFileName(file);

        if (!PresetValidator.IsValidId(id))
        {
            problems.Add($"{where}: the file name must be lower case letters, digits and '-' (it is the id).");
            return;
        }

        entries.TryGetValue(id, out var earlier);
        // Only an unchanged built in entry can be overridden, so a second regular file with the
        // same id is reported and not loaded.
        var overrides = !builtIn && allowOverride && earlier is { BuiltIn: true, Modified: false };
        if (earlier is not null && !overrides)
        {
            problems.Add($"{where}: the id '{id}' is already used by {(earlier.BuiltIn ? "a built in preset" : "another file")}.");
            return;
        }

        try
        {
            var preset = PresetJson.Deserialize(File.ReadAllText(file));
            // The file name wins, because it is what the id is derived from.
            preset.Id = id;
            var found = PresetValidator.Validate(preset);
            if (found.Count > 0)
            {
                problems.Add($"{where}: {string.Join(" ", found)}");
                return;
            }
            if (string.IsNullOrWhiteSpace(preset.Name)) preset.Name = id;
            // The overriding file becomes a modified built in entry, keeping the shipped path for
            // Reset and shipping mode.
            entries[id] = overrides
                ? new Entry(preset, BuiltIn: true, file, Modified: true, earlier!.Path)
                : new Entry(preset, builtIn, file);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            problems.Add($"{where}: {ex.Message}");
        }
    }

    private static string IdOf(string file)
    {
        var name = Path.GetFileName(file);
        return name.EndsWith(PresetExtension, StringComparison.OrdinalIgnoreCase)
            ? name[..^PresetExtension.Length]
            : Path.GetFileNameWithoutExtension(name);
    }

    private static string[] JsonFiles(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        try
        {
            // Names starting with '.' are skipped, which leaves out the temporary files of
            // FileUtil.WriteAtomic. The order is fixed, so loading and fingerprints do not depend
            // on directory order.
            return Directory.GetFiles(dir, "*.json")
                .Where(f => !Path.GetFileName(f).StartsWith('.'))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder counts as empty and does not stop the service.
            return [];
        }
    }

    private string Fingerprint()
    {
        var sb = new System.Text.StringBuilder();
        // The settings file is part of the fingerprint, so a change of the active preset by
        // another process also triggers a reload.
        foreach (var file in JsonFiles(_paths.BuiltInPresets).Concat(JsonFiles(_paths.PresetsDir)).Append(_paths.SettingsFile))
        {
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                // A file that vanishes or cannot be read is left out, and that changes the
                // fingerprint like a deletion.
                sb.Append(file).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return sb.ToString();
    }
}
