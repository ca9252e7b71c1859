/*
 * Maps each built-in FieldKind to a fixed FieldDefinition held in one static dictionary, and
 * answers label and threshold lookups from it. Get returns the stored definition, or builds a
 * generic one labelled "Kind:" for a kind not in the table, so callers never get null. Create and
 * both threshold helpers go through Get. A field's own Warning or Critical overrides the table
 * only when it is set.
 */
namespace DeskInfo.Contracts.Presets;

/// <summary>The built-in field kinds with their default labels, descriptions and thresholds.</summary>
public static class FieldCatalog
{
	/// <summary>
	/// Arguments follow FieldDefinition's order: kind, label, description, threshold kind, warning,
	/// critical, per-session. Only Storage, Cpu and Ram have thresholds. Storage is LowerIsWorse,
	/// so its warning of 15 lies above its critical of 5. Cpu and Ram are HigherIsWorse, so their
	/// warning lies below their critical. Kinds with ThresholdKind.None carry 0 for both
	/// thresholds. CustomText has an empty default label.
	/// </summary>
	private static readonly Dictionary<FieldKind, FieldDefinition> Items = new()
	{
		[FieldKind.Hostname] = new(FieldKind.Hostname, "HOSTNAME:", "Computer name", ThresholdKind.None, 0, 0, false),
		[FieldKind.IpAddress] = new(FieldKind.IpAddress, "IP Address:", "IP addresses of the connected local adapters", ThresholdKind.None, 0, 0, false),
		[FieldKind.MacAddress] = new(FieldKind.MacAddress, "MAC:", "MAC addresses of the connected local adapters", ThresholdKind.None, 0, 0, false),
		[FieldKind.Dns] = new(FieldKind.Dns, "DNS:", "DNS servers of the connected local adapters", ThresholdKind.None, 0, 0, false),
		[FieldKind.Gateway] = new(FieldKind.Gateway, "Gateway:", "Default gateways", ThresholdKind.None, 0, 0, false),
		[FieldKind.Storage] = new(FieldKind.Storage, "Storage:", "Free space per local fixed volume (threshold: free %)", ThresholdKind.LowerIsWorse, 15, 5, false),
		[FieldKind.Cpu] = new(FieldKind.Cpu, "CPU:", "CPU usage (threshold: used %)", ThresholdKind.HigherIsWorse, 80, 95, false),
		[FieldKind.Ram] = new(FieldKind.Ram, "RAM:", "Memory usage (threshold: used %)", ThresholdKind.HigherIsWorse, 80, 90, false),
		[FieldKind.Uptime] = new(FieldKind.Uptime, "Uptime:", "Time since the last boot", ThresholdKind.None, 0, 0, false),
		[FieldKind.LastBoot] = new(FieldKind.LastBoot, "Last boot:", "Date and time of the last boot", ThresholdKind.None, 0, 0, false),
		[FieldKind.OsVersion] = new(FieldKind.OsVersion, "OS:", "Windows edition, version and build", ThresholdKind.None, 0, 0, false),
		[FieldKind.Domain] = new(FieldKind.Domain, "Domain:", "DNS domain of the computer", ThresholdKind.None, 0, 0, false),
		[FieldKind.UserName] = new(FieldKind.UserName, "User:", "Signed in user of the session", ThresholdKind.None, 0, 0, true),
		[FieldKind.LogonServer] = new(FieldKind.LogonServer, "Logon server:", "Domain controller of the sign in", ThresholdKind.None, 0, 0, true),
		[FieldKind.SessionId] = new(FieldKind.SessionId, "Session:", "Windows session id", ThresholdKind.None, 0, 0, true),
		[FieldKind.CustomText] = new(FieldKind.CustomText, "", "Own text, %VARIABLES% are expanded", ThresholdKind.None, 0, 0, true),
	};

	/// <summary>
	/// Exposes the dictionary's value collection, so it lists only kinds present in the table,
	/// never the fallbacks that Get builds.
	/// </summary>
	public static IReadOnlyCollection<FieldDefinition> All => Items.Values;

	/// <summary>Falls back to a generic definition for an unknown kind.</summary>
	public static FieldDefinition Get(FieldKind kind) =>
		Items.TryGetValue(kind, out var found) ? found : new FieldDefinition(kind, kind + ":", kind.ToString(), ThresholdKind.None, 0, 0, false);

	/// <summary>A new enabled field, with the default label when none is given.</summary>
	public static FieldSettings Create(FieldKind kind, string? label = null) => new()
	{
		Kind = kind,
		Label = label ?? Get(kind).DefaultLabel,
		Enabled = true,
	};

	/// <summary>
	/// The field's own Warning wins when set, otherwise the catalog default applies. A Cpu field
	/// with Warning null yields 80, and one with Warning 70 yields 70. An unknown kind with no
	/// override yields 0 from the fallback definition.
	/// </summary>
	public static double WarningOf(FieldSettings field) => field.Warning ?? Get(field.Kind).DefaultWarning;

	/// <summary>
	/// Same rule for Critical: a Ram field with Critical null gives 90, and a Storage field gives
	/// 5.
	/// </summary>
	public static double CriticalOf(FieldSettings field) => field.Critical ?? Get(field.Kind).DefaultCritical;
}
