namespace DeskInfo.Contracts.Presets;

/// <summary>
/// Closed enumeration of renderable fact types. A field can only ever bind one
/// of these built-in producers; a preset may pick which facts to show and in
/// what order, but it cannot supply an arbitrary data source.
/// </summary>
public enum FieldKind
{
    /// <summary>
    /// Members carry implicit ordinal values; insert new kinds only before CustomText or at the end
    /// if any stored preset keeps kinds as numbers.
    /// </summary>
    Hostname,
    IpAddress,
    MacAddress,
    Dns,
    Gateway,
    Storage,
    Cpu,
    Ram,
    Uptime,
    LastBoot,
    OsVersion,
    Domain,
    UserName,
    LogonServer,
    SessionId,
    /// <summary>
    /// A site-authored, fixed string rendered verbatim.
    /// </summary>
    CustomText
}
