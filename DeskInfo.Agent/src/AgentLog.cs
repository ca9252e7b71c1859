using System.Globalization;
using System.IO;
using System.Text;

namespace DeskInfo.Agent;

/// <summary>
/// Protokoll im Benutzerprofil.
/// <para>Überschreitet die Datei 1 MiB, wird sie einmal nach
/// <c>agent.old.log</c> verschoben.</para>
/// </summary>
internal static class AgentLog
{
   private const long MaxBytes = 1_048_576;
   private static readonly object Gate = new();
   private static readonly string Dir =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskInfo");
   private static readonly string File = Path.Combine(Dir, "agent.log");

   /// <summary>
   /// Holds the last message even if writing it failed, so an identical retry is not written.
   /// </summary>
   private static string _last = string.Empty;

   public static void Write(string message)
   {
      lock (Gate)
      {
         // Gleiche Meldungen hintereinander nur einmal schreiben.
         if (message == _last)
         {
            return;
         }
         _last = message;
         try
         {
            Directory.CreateDirectory(Dir);
            var info = new FileInfo(File);
            // Only one older file is kept: a second rotation overwrites agent.old.log, so at most
            // about 2 MiB stay on disk.
            if (info.Exists && info.Length > MaxBytes)
            {
               System.IO.File.Move(File, Path.Combine(Dir, "agent.old.log"), overwrite: true);
            }
            System.IO.File.AppendAllText(File,
               $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}  [{Environment.ProcessId}] {message}{Environment.NewLine}",
               Encoding.UTF8);
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            // Ein Agent, der nicht schreiben darf, lässt das Overlay still
            // stehen, statt darüber zu stolpern.
         }
      }
   }
}
