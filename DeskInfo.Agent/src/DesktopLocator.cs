namespace DeskInfo.Agent;

internal enum DesktopMode
{
   /// <summary>Kindfenster von Progman, das SHELLDLL_DefView selbst enthält.</summary>
   ProgmanChild,

   /// <summary>Kindfenster des WorkerW, das hinter dem Fenster mit den Desktop-Icons liegt.</summary>
   WorkerW,

   /// <summary>Kein Ziel im Desktop gefunden: eigenes Fenster ganz unten im Stapel.</summary>
   Fallback,
}

/// <summary>Fenster, in das das Overlay eingebettet wird.</summary>
internal sealed record DesktopTarget(
   DesktopMode Mode,
   nint Parent,
   nint IconsView,
   nint WallpaperWorker)
{
   /// <summary>Ohne Ziel liegt das Overlay als eigenes Fenster ganz unten.</summary>
   public static readonly DesktopTarget None = new(DesktopMode.Fallback, nint.Zero, nint.Zero, nint.Zero);

   /// <summary>
   /// Ziel noch erreichbar? Prüft, ob die beteiligten Fenster noch existieren.
   /// </summary>
   public bool IsAlive => Mode == DesktopMode.Fallback
                          || (AgentNative.IsWindow(Parent)
                              && (IconsView == nint.Zero || AgentNative.IsWindow(IconsView))
                              && (WallpaperWorker == nint.Zero || AgentNative.IsWindow(WallpaperWorker)));
}

internal static class DesktopLocator
{
   /// <summary>
   /// Private message to Progman; the code sends it to make the WorkerW behind the icons appear.
   /// </summary>
   private const uint SpawnWorker = 0x052C;

   /// <summary>
   /// Findet, wie das Overlay in den Desktop eingebettet wird.
   /// <para>Fehlt das WorkerW, wird Progman gebeten, es zu erzeugen. Gelingt
   /// das nicht, wird direkt in Progman eingebettet, und ohne Icon-Fenster
   /// bleibt nur der Fallback-Modus.</para>
   /// </summary>
   public static DesktopTarget Find()
   {
      nint progman = AgentNative.FindWindow("Progman", null);
      if (progman == nint.Zero) return DesktopTarget.None;

      if (TryFind(progman) is { } found) return found;

      // Both variants of the message are sent, each with a 1 s timeout, so a hanging shell cannot
      // block the UI thread for long.
      AgentNative.SendMessageTimeout(progman, SpawnWorker, new IntPtr(0xD), new IntPtr(1), 0, 1000, out _);
      AgentNative.SendMessageTimeout(progman, SpawnWorker, nint.Zero, nint.Zero, 0, 1000, out _);
      if (TryFind(progman) is { } retried) return retried;

      nint defView = AgentNative.FindWindowEx(progman, nint.Zero, "SHELLDLL_DefView", null);
      if (defView == nint.Zero) return DesktopTarget.None;

      // No WorkerW can be found, so the overlay goes straight into Progman next to its icon view.
      return new DesktopTarget(DesktopMode.ProgmanChild, progman, defView, nint.Zero);
   }

   private static DesktopTarget? TryFind(nint progman)
   {
      nint defView = AgentNative.FindWindowEx(progman, nint.Zero, "SHELLDLL_DefView", null);
      nint rootWorker = AgentNative.FindWindowEx(progman, nint.Zero, "WorkerW", null);
      // Here Progman holds both the icon view and the wallpaper WorkerW, so the overlay is placed
      // between them.
      if (defView != nint.Zero && rootWorker != nint.Zero)
      {
         return new DesktopTarget(DesktopMode.ProgmanChild, progman, defView, rootWorker);
      }

      // Sonst das Top-Level-Fenster suchen, das die Desktop-Icons enthält.
      nint iconsHost = nint.Zero;
      nint iconsView = nint.Zero;
      AgentNative.EnumWindows((hwnd, _) =>
      {
         nint found = AgentNative.FindWindowEx(hwnd, nint.Zero, "SHELLDLL_DefView", null);
         if (found == nint.Zero) return true;
         iconsHost = hwnd;
         iconsView = found;
         // Returning false stops the enumeration at the first top-level window that contains
         // SHELLDLL_DefView.
         return false;
      }, nint.Zero);

      // If the icon host is Progman itself, this is the ProgmanChild case, which the search above
      // does not handle.
      if (iconsHost != nint.Zero && iconsHost != progman)
      {
         // Das WorkerW direkt hinter dem Icon-Fenster trägt das Hintergrundbild;
         // dort wird das Overlay eingebettet.
         nint wallpaper = AgentNative.FindWindowEx(nint.Zero, iconsHost, "WorkerW", null);
         if (wallpaper != nint.Zero)
         {
            return new DesktopTarget(DesktopMode.WorkerW, wallpaper, iconsView, nint.Zero);
         }
      }

      return null;
   }
}
