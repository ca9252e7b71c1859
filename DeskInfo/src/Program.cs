using DeskInfo.Contracts.Ipc;

namespace DeskInfo;

internal static class Program
{
    /// <summary>The editor: previews and manages the service's presets through its pipe.</summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(new PipeClient("DeskInfo", requireServiceSession: true)));
    }
}
