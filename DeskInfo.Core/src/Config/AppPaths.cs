namespace DeskInfo.Core.Config;

/// <summary>Where the service keeps its own configuration. The built in presets folder comes in from outside.</summary>
public sealed class AppPaths
{
    /// <summary>
    /// Overrides the whole root in development. In productive use the folder lives
    /// in ProgramData, because the service does not run as one user there.
    /// </summary>
    public const string DataRootVariable = "DESKINFO_DATAROOT";

    /// <summary>
    /// Where the shipped built in presets come from: path to use directly,
    /// "repo" for the repository source or empty for what is next to the service.
    /// </summary>
    public const string PresetsSourceVariable = "DESKINFO_PRESETS_SOURCE";

    /// <summary>
    /// Both paths are used as given. CreateDefault resolves them to full paths.
    /// </summary>
    public AppPaths(string root, string builtInPresets)
    {
        Root = root;
        BuiltInPresets = builtInPresets;
    }

    public string Root { get; }

    /// <summary>Folder of the shipped built in presets.</summary>
    public string BuiltInPresets { get; }

    public string ConfigDir => Path.Combine(Root, "config");
    public string PresetsDir => Path.Combine(Root, "presets");
    public string LogsDir => Path.Combine(Root, "logs");
    public string SettingsFile => Path.Combine(ConfigDir, "settings.json");

    /// <summary>
    /// Set only when the data root comes from DESKINFO_DATAROOT. EnsureCreated then leaves the ACLs
    /// of that root alone.
    /// </summary>
    public bool IsDevelopmentRoot { get; private init; }

    /// <summary>Whether the built in presets come from an explicit source instead of the copy next to the service.</summary>
    public bool ShippingMode { get; init; }

    public static AppPaths CreateDefault()
    {
        var builtIn = Path.Combine(AppContext.BaseDirectory, "Presets");
        var source = ResolvePresetsSource(Environment.GetEnvironmentVariable(PresetsSourceVariable));
        // Shipping mode only follows from an explicit source that exists. A value pointing at a
        // missing folder gives no source and uses the folder next to the service.
        var shipping = source is not null;
        if (source is not null) builtIn = source;

        var dataRoot = Environment.GetEnvironmentVariable(DataRootVariable);
        if (!string.IsNullOrWhiteSpace(dataRoot))
            return new AppPaths(Environment.ExpandEnvironmentVariables(dataRoot), builtIn) { IsDevelopmentRoot = true, ShippingMode = shipping };

        return new AppPaths(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeskInfo"),
            builtIn) { ShippingMode = shipping };
    }

    /// <summary>
    /// Without an explicit source the service uses the tree next to the service
    /// assembly. Development can opt into the repository copy or name a folder
    /// without rebuilding its binaries.
    /// </summary>
    private static string? ResolvePresetsSource(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (value.Trim().Equals("repo", StringComparison.OrdinalIgnoreCase))
        {
            // The search walks up from the service folder to the first folder holding
            // DeskInfo.slnx. If that folder has no presets folder, no other folder is tried.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "DeskInfo.slnx")))
                {
                    var candidate = Path.Combine(dir.FullName, "presets");
                    return Directory.Exists(candidate) ? candidate : null;
                }
            }

            return null;
        }

        // A relative path is resolved against the service folder and not the working directory,
        // which for a service is not the install folder.
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value), AppContext.BaseDirectory);
        return Directory.Exists(full) ? full : null;
    }

    public void EnsureCreated(bool restrict)
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(PresetsDir);
        Directory.CreateDirectory(LogsDir);

        // In development the root is a sandbox, so its ACLs are left alone.
        if (restrict && !IsDevelopmentRoot) Restrict(Root);
    }

    /// <summary>SYSTEM and administrators are full, all others may only read.</summary>
    private static void Restrict(string folder)
    {
        var info = new DirectoryInfo(folder);
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Inheritance is cut off and inherited rules are dropped, so only the three rules below
        // apply to the tree.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Well known SIDs, so localised account names do not matter.
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.ReadAndExecute,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        info.SetAccessControl(security);
    }
}
