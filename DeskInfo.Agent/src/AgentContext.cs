using System.Drawing;
using System.Windows.Forms;
using DeskInfo.Contracts.Data;
using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Render;

namespace DeskInfo.Agent;

/// <summary>
/// Holt die Anzeigedaten zyklisch vom Dienst und zeichnet das Overlay neu.
/// <para>Pflegt die Verbindung selbst: wechseln Preset oder Desktop, braucht
/// niemand den Agenten anzustoßen.</para>
/// </summary>
internal sealed class AgentContext : ApplicationContext
{
   /// <summary>
   /// Once the last successful request is longer ago than this, the agent exits; with a 2 s tick
   /// that is roughly ten failed attempts in a row.
   /// </summary>
   private static readonly TimeSpan ServiceLost = TimeSpan.FromSeconds(20);
   /// <summary>
   /// A living overlay window searches for the desktop again only after this interval, so the
   /// window enumeration does not run on every tick.
   /// </summary>
   private static readonly TimeSpan Rediscover = TimeSpan.FromSeconds(15);

   private readonly PipeClient _client;
   private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
   private readonly SessionInfo _session = SessionInfo.FromCurrentProcess();

   private OverlayWindow? _window;
   private DesktopTarget _target = DesktopTarget.None;
   private DateTime _lastFind = DateTime.MinValue;
   private Preset? _preset;
   private Bitmap? _logo;
   /// <summary>
   /// int.MinValue only ensures the first reply is seen as a change; the _preset null check also
   /// forces the first load.
   /// </summary>
   private int _revision = int.MinValue;
   /// <summary>
   /// An empty signature forces the next Show to draw again; every change of preset, logo or window
   /// resets it.
   /// </summary>
   private string _drawn = string.Empty;
   /// <summary>
   /// The WinForms timer keeps ticking while a request is awaited; this flag drops overlapping
   /// ticks instead of queuing them.
   /// </summary>
   private bool _busy;
   /// <summary>
   /// Starting at construction time gives a service that is not up yet the full ServiceLost window
   /// before the agent gives up.
   /// </summary>
   private DateTime _lastOk = DateTime.UtcNow;

   /// <param name="requireServiceSession">
   /// Im Normalbetrieb <c>true</c>; nur <c>--dev</c> schaltet diese Prüfung
   /// des Dienstes ab.
   /// </param>
   public AgentContext(bool requireServiceSession)
   {
      _client = new PipeClient("DeskInfo", requireServiceSession)
      {
         ConnectTimeout = TimeSpan.FromSeconds(1),
         RequestTimeout = TimeSpan.FromSeconds(5),
      };
      AgentLog.Write($"Agent started in session {_session.SessionId} for {_session.UserName}.");
      _timer.Tick += async (_, _) => await TickAsync();
      _timer.Start();
      // Runs the first tick right away instead of waiting the first 2 s interval.
      _ = TickAsync();
   }

   private async Task TickAsync()
   {
      if (_busy) return;
      _busy = true;
      try
      {
         var reply = await _client.GetSnapshotAsync();
         // Set right after the snapshot arrives, so a later failure in preset loading or drawing
         // does not count as the service being lost.
         _lastOk = DateTime.UtcNow;

         // Preset und Logo nur bei echter Änderung holen und dekodieren.
         if (_preset is null || reply.ConfigRevision != _revision)
         {
            var preset = await _client.GetActivePresetAsync();
            // The new logo is decoded before anything is stored; if decoding throws, the old
            // preset, revision and logo stay and the next tick tries again.
            var logo = LogoImage.Decode(preset.Logo.ImagePng);
            _preset = preset;
            _revision = reply.ConfigRevision;
            _logo?.Dispose();
            _logo = logo;
            _drawn = string.Empty;
            AgentLog.Write($"Preset '{_preset.Id}' loaded (revision {_revision}).");
         }

         Show(_preset, reply.Snapshot);
      }
      catch (PipeException ex)
      {
         // Der Dienst ist (noch) nicht erreichbar. Alte Zeilen bleiben sichtbar;
         // bleibt der Dienst zu lange weg, beendet sich der Agent, statt als
         // Hintergrundprozess vergessen zu werden.
         if (DateTime.UtcNow - _lastOk > ServiceLost)
         {
            AgentLog.Write("Service not reachable for " + ServiceLost.TotalSeconds + " s, agent ends: " + ex.Message);
            ExitThread();
         }
      }
      catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                    or System.Runtime.InteropServices.ExternalException
                                    or ArgumentException
                                    or InvalidOperationException)
      {
         // Zeichnen oder Einbetten ist gescheitert; beim nächsten Takt wird
         // das Fenster neu aufgebaut.
         AgentLog.Write("Drawing failed: " + ex.Message);
         _drawn = string.Empty;
         // Dropping the window makes EnsureWindow build a new one and locate the desktop again on
         // the next tick.
         DropWindow();
      }
      finally
      {
         // Reset in finally so that an unexpected exception does not block every later tick.
         _busy = false;
      }
   }

   private void Show(Preset preset, MachineSnapshot snapshot)
   {
      EnsureWindow();
      if (_window is null) return;

      var screen = Screen.PrimaryScreen;
      if (screen is null) return;
      Rectangle area = screen.WorkingArea;
      float scale = DisplayInfo.PrimaryScale();

      var rows = FieldFormatter.Build(preset, snapshot, _session);
      // Work area, scale and embedding mode belong in the signature because each changes position
      // or size even when the rows stay the same.
      string signature = $"{FieldFormatter.Signature(rows)}|{area}|{scale}|{_target.Mode}";
      if (signature == _drawn) return;

      using Bitmap bitmap = OverlayRenderer.Render(preset, rows, scale, _logo);
      Point at = OverlayRenderer.Place(bitmap.Size, area, preset.Layout, scale);
      _window.Present(bitmap, at);
      _drawn = signature;
   }

   private void EnsureWindow()
   {
      var now = DateTime.UtcNow;
      // Fast path: a living window keeps its target until Rediscover has passed since the last
      // search.
      if (_window is not null && _window.IsAlive && now - _lastFind < Rediscover) return;

      var found = DesktopLocator.Find();
      _lastFind = now;
      // The search found the same windows (record equality over all handles), so the existing
      // window stays.
      if (_window is not null && _window.IsAlive && found == _target) return;

      // Any change of target builds a new window rather than moving the old one.
      DropWindow();
      _target = found;
      _window = new OverlayWindow();
      _window.AttachTo(found);
      _drawn = string.Empty;
      AgentLog.Write($"Overlay attached: {found.Mode}.");
   }

   private void DropWindow()
   {
      _window?.Dispose();
      _window = null;
   }

   protected override void Dispose(bool disposing)
   {
      if (disposing)
      {
         _timer.Dispose();
         DropWindow();
         _logo?.Dispose();
      }
      base.Dispose(disposing);
   }
}
