using System.Threading;
using System.Windows.Forms;

namespace DeskInfo.Agent;

/// <summary>
/// Einstieg des Anzeige-Agenten.
/// <para>Je Benutzersitzung läuft höchstens eine Instanz.</para>
/// </summary>
internal static class Program
{
   /// <summary>
   /// The Local\ prefix scopes the mutex to the current session, so each user session can run one
   /// instance of its own.
   /// </summary>
   private const string InstanceName = @"Local\SyvaZa.DeskInfoAgent";

   [STAThread]
   private static int Main(string[] args)
   {
      using var instance = new Mutex(initiallyOwned: true, InstanceName, out bool first);
      if (!first)
      {
         // Zweiter Start, etwa doppelt ausgelöst: wortlos verschwinden.
         return 0;
      }

      try
      {
         ApplicationConfiguration.Initialize();
         // Ausnahmen im UI-Thread ins Protokoll schreiben, statt die
         // Anwendung zu beenden.
         Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
         Application.ThreadException += (_, e) => AgentLog.Write("Unhandled: " + e.Exception);
         // Fortsetzungen nach await laufen im UI-Thread weiter.
         SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

         using var context = new AgentContext(
            requireServiceSession: !args.Contains("--dev", StringComparer.OrdinalIgnoreCase));
         Application.Run(context);
         return 0;
      }
      catch (Exception ex)
      {
         AgentLog.Write("Agent failed: " + ex);
         return 1;
      }
      finally
      {
         // Release only happens here in the first instance; a second start has already returned
         // before the try.
         instance.ReleaseMutex();
      }
   }
}
