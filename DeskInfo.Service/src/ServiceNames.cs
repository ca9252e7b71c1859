namespace DeskInfo.Service;

/// <summary>Service names, kept in one place so that Setup and Service agree.</summary>
internal static class ServiceNames
{
    /// <summary>
    /// This key is what the SCM calls use to find the service; changing it leaves an existing
    /// install orphaned.
    /// </summary>
    public const string ServiceName = "DeskInfo";
    public const string DisplayName = "DeskInfo";
    public const string Description =
        "Shows live system information on the desktop of every signed in user (SyvaZa Interactive). " +
        "If this service is stopped, the desktop information disappears.";
}
