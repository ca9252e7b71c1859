/*
 * Tests that PresetJson reads loose, hand-written JSON and that PresetValidator reports every bad
 * value with a message of its own. The first test feeds comments, trailing commas, enum names in
 * any case and a null list entry, and expects a clean preset. The second sets eight faults and
 * expects exactly eight messages. The third shows explicit nulls for objects and lists being
 * replaced by defaults.
 */
using DeskInfo.Contracts.Presets;

namespace DeskInfo.Tests;

public class PresetJsonTests
{
    [Fact]
    public void HandWrittenFileIsReadAndChecked()
    {
        // The text mixes a comment, trailing commas, enum names in odd case and a null entry in
        // the fields list, and all of it must parse.
        const string json = """
            {
              // written by hand
              "name": "Lab",
              "layout": { "anchor": "bottomLEFT", "offsetX": 5, },
              "fields": [ { "kind": "cpu", "label": "CPU:" }, null, { "kind": "HOSTNAME", "label": "Host:" }, ],
            }
            """;

        var preset = PresetJson.Deserialize(json);

        Assert.Equal(ScreenAnchor.BottomLeft, preset.Layout.Anchor);
        Assert.Equal(5, preset.Layout.OffsetX);
        // The null entry is dropped, so only the two real fields remain, in their written order.
        Assert.Equal(new[] { FieldKind.Cpu, FieldKind.Hostname }, preset.Fields.Select(f => f.Kind).ToArray());
        Assert.Empty(PresetValidator.Validate(preset));
    }

    [Fact]
    public void ValidatorReportsEachBadValue()
    {
        // Each value aims at one message; a format of 2 is expected to give the "newer DeskInfo"
        // error.
        var preset = PresetJson.Deserialize("""{ "id": "Bad Id", "name": " ", "format": 2, "font": { "size": 100 }, "colors": { "text": "red" } }""");
        // An enum value with no named member is set directly, since JSON enum names could not
        // produce it.
        preset.Layout.Anchor = (ScreenAnchor)42;
        preset.Logo.ImagePng = "not base64!";
        preset.Fields.Add(new FieldSettings { Kind = FieldKind.Cpu, Warning = 101 });

        var errors = PresetValidator.Validate(preset);

        Assert.Contains(errors, e => e.Contains("newer DeskInfo"));
        Assert.Contains(errors, e => e.Contains("The id may only"));
        Assert.Contains("The name is empty.", errors);
        Assert.Contains(errors, e => e.StartsWith("The font size"));
        Assert.Contains("Text colour is not a colour (#RRGGBB).", errors);
        Assert.Contains("The position is unknown.", errors);
        Assert.Contains("The logo is not valid base 64.", errors);
        Assert.Contains("The thresholds of Cpu must be between 0 and 100.", errors);
        // Eight asserted messages and a count of eight: every bad value yields exactly one error
        // and nothing else is reported.
        Assert.Equal(8, errors.Count);
    }

    [Fact]
    public void ExplicitNullsAreRestored()
    {
        // Explicit nulls must leave a preset that still passes the validator, with the default
        // font family back.
        var preset = PresetJson.Deserialize("""{ "name": "x", "font": null, "fields": null, "colors": null }""");

        Assert.Equal("Segoe UI", preset.Font.Family);
        Assert.Empty(preset.Fields);
        Assert.Empty(PresetValidator.Validate(preset));
    }
}
