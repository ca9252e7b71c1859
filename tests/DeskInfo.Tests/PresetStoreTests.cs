/*
 * Tests PresetStore on a scratch data root that a fresh DataRoot gives each test and disposes
 * afterwards. Saving derives the id from the name, and an import whose id is taken gets a numbered
 * suffix. Deleting the active preset falls back to the built-in "syvaza", which itself cannot be
 * deleted. Reset works only on a built-in preset that was changed and saved. Refresh raises
 * Revision only when the presets folder changed, and reports files with unusable names as
 * problems.
 */
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Config;
using DeskInfo.Core.Presets;

namespace DeskInfo.Tests;

public sealed class PresetStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own data root and sees no other
    /// test's presets.
    /// </summary>
    private readonly DataRoot _data = new();
    private readonly AppPaths _paths;

    public PresetStoreTests() => _paths = _data.Paths;

    public void Dispose() => _data.Dispose();

    private PresetStore NewStore() => _data.NewStore();

    [Fact]
    public void SaveImportActivateAndDelete()
    {
        var store = NewStore();

        var saved = store.Save(new Preset { Name = "Lab Room" }, "test");
        // Saving "Lab Room" took the id "lab-room", so the import gets "lab-room-2".
        var imported = store.Import(new Preset { Id = "lab-room", Name = "Copy" }, activate: true, "test");

        Assert.Equal("lab-room", saved.Id);
        Assert.Equal("lab-room-2", imported.Id);
        Assert.Equal("lab-room-2", store.ActiveId);
        Assert.Equal("Copy", store.GetActive().Name);

        // Deleting the active preset makes the built-in "syvaza" active again.
        Assert.Equal("syvaza", store.Delete("lab-room-2", "test").ActiveId);
        Assert.DoesNotContain(store.List().Presets, p => p.Id == "lab-room-2");
        var builtIn = Assert.Throws<PresetStoreException>(() => store.Delete("syvaza", "test"));
        Assert.StartsWith("Built in presets cannot be deleted.", builtIn.Message);
        Assert.Throws<PresetStoreException>(() => store.Activate("nope", "test"));
    }

    [Fact]
    public void ResetOnlyForAChangedBuiltInPreset()
    {
        var store = NewStore();
        // An unchanged built-in and an own preset both refuse a reset.
        Assert.Throws<PresetStoreException>(() => store.Reset("syvaza", "test"));
        store.Save(new Preset { Name = "Own" }, "test");
        Assert.Throws<PresetStoreException>(() => store.Reset("own", "test"));

        var changed = store.Get("syvaza").Preset;
        changed.Name = "Changed";
        store.Save(changed, "test");

        Assert.True(store.Get("syvaza").Modified);
        // Saving a changed built-in writes an override file named by its id.
        Assert.True(File.Exists(Path.Combine(_paths.PresetsDir, "syvaza.json")));
        store.Reset("syvaza", "test");
        // After the reset the shipped name "SyvaZa" is back and Modified is false.
        Assert.Equal(("SyvaZa", false), (store.Get("syvaza").Preset.Name, store.Get("syvaza").Modified));
    }

    [Fact]
    public void InvalidPresetIsRefusedWithTheValidatorsWords()
    {
        // Size 2 lies below the 6 to 72 range, and the store throws with the validator's message
        // as it stands.
        var error = Assert.Throws<PresetStoreException>(() => NewStore().Save(new Preset { Name = "x", Font = { Size = 2 } }, "test"));

        Assert.Equal("The font size must be between 6 and 72 points.", error.Message);
    }

    [Fact]
    public void RefreshPicksUpFilesOfAnotherProcess()
    {
        var store = NewStore();
        var before = store.Revision;
        // A refresh with nothing new on disk keeps Revision unchanged.
        store.Refresh();
        Assert.Equal(before, store.Revision);

        File.WriteAllText(Path.Combine(_paths.PresetsDir, "other.json"), """{ "name": "Other" }""");
        // The space in "Bad Name" makes it no valid id, so the file shows up as a problem rather
        // than a preset.
        File.WriteAllText(Path.Combine(_paths.PresetsDir, "Bad Name.json"), "{}");
        store.Refresh();

        // Two new files raise Revision by only one: a refresh counts as a single change.
        Assert.Equal(before + 1, store.Revision);
        var list = store.List();
        Assert.Contains(list.Presets, p => p.Id == "other" && !p.BuiltIn);
        Assert.Single(list.Problems);
    }
}
