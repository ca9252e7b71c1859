namespace DeskInfo.Contracts.Presets;

/// <summary>Built-in description of a field kind with its default label and thresholds.</summary>
public sealed record FieldDefinition(
	FieldKind Kind,
	string DefaultLabel,
	string Description,
	ThresholdKind Threshold,
	double DefaultWarning,
	double DefaultCritical,
	bool PerSession);
