namespace DeskInfo.Render;

/// <summary>One line of a field and the level it should be drawn in.</summary>
public sealed record ValueLine(string Text, ValueLevel Level);

/// <summary>
/// One row of the widget, ready to draw: the label that was configured and the value it resolved to
/// right now, together with the field's optional size and colours.
/// </summary>
public sealed record FieldRow(
    string Label,
    IReadOnlyList<ValueLine> Lines,
    float? Size = null,
    string? LabelColor = null,
    string? ValueColor = null);
