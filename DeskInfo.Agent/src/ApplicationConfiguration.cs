using System.Windows.Forms;

namespace DeskInfo.Agent;

/// <summary>
/// Was der WinForms-Generator unter .NET erzeugt; .NET Framework 4.8 hat ihn nicht.
/// </summary>
internal static class ApplicationConfiguration
{
   public static void Initialize()
   {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
   }
}
