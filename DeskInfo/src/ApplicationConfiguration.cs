namespace DeskInfo;

/// <summary>What the WinForms generator emits on .NET; .NET Framework 4.8 has no generator.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
