/*
 * Creates a 1×1 layered, click-through, non-activating popup, and AttachTo then either makes it a
 * child of a desktop window or keeps it top-level at the bottom of the z-order. Present sizes and
 * moves the window to each bitmap and pushes the pixels with UpdateLayeredWindow using per-pixel
 * alpha. Both Present and WndProc branch on _target, so AttachTo has to run before Present for
 * positions and z-order to match the chosen mode. IsAlive combines the window's own handle state
 * with the target's liveness, and _destroyed is set by Dispose or by an external destroy.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeskInfo.Agent;

/// <summary>
/// Transparentes Fenster, das in den Desktop eingebettet und über
/// UpdateLayeredWindow gezeichnet wird.
/// <para>Per-Pixel-Alpha arbeitet nur mit UpdateLayeredWindow und einem
/// 32-Bit-Bild.</para>
/// </summary>
internal sealed class OverlayWindow : NativeWindow, IDisposable
{
   /// <summary>
   /// WS_POPUP has the top bit set, so the value only fits into int through an unchecked cast.
   /// </summary>
   private const int WsPopup = unchecked((int)0x80000000);
   private const int WsChild = 0x40000000;
   private const int WsClipSiblings = 0x04000000;
   private const int WsExTransparent = 0x00000020;
   private const int WsExToolWindow = 0x00000080;
   private const int WsExLayered = 0x00080000;
   private const int WsExNoActivate = 0x08000000;
   private const int GwlStyle = -16;

   private const uint SwpNoSize = 0x0001;
   private const uint SwpNoMove = 0x0002;
   private const uint SwpNoZOrder = 0x0004;
   private const uint SwpNoActivate = 0x0010;
   private const uint SwpShowWindow = 0x0040;
   private const uint SwpNoOwnerZOrder = 0x0200;

   private const int WmMouseActivate = 0x0021;
   private const int WmWindowPosChanging = 0x0046;
   private const int WmNcHitTest = 0x0084;
   private const int MaNoActivate = 3;
   private const int HtTransparent = -1;

   private const byte AcSrcOver = 0;
   private const byte AcSrcAlpha = 1;
   private const int UlwAlpha = 2;

   /// <summary>
   /// Until AttachTo runs, the Fallback mode of None applies, so Present would treat the window as
   /// top-level.
   /// </summary>
   private DesktopTarget _target = DesktopTarget.None;
   private bool _destroyed;

   public OverlayWindow()
   {
      // The 1×1 size is only a placeholder; Present resizes the window to each bitmap.
      CreateHandle(new CreateParams
      {
         Caption = "DeskInfo",
         Style = WsPopup,
         ExStyle = WsExLayered
                   | WsExToolWindow
                   | WsExNoActivate
                   | WsExTransparent,
         X = 0,
         Y = 0,
         Width = 1,
         Height = 1,
      });
   }

   public DesktopTarget Target => _target;

   /// <summary>
   /// Noch erreichbar? Ist das Ziel verschwunden, muss der Aufrufer das
   /// Fenster neu aufbauen.
   /// </summary>
   public bool IsAlive => !_destroyed && Handle != nint.Zero && AgentNative.IsWindow(Handle) && _target.IsAlive;

   /// <summary>
   /// Bettet das Fenster in <paramref name="target"/> ein, ohne es neu zu erzeugen.
   /// </summary>
   public void AttachTo(DesktopTarget target)
   {
      _target = target;
      // The current style is read so that only the popup and child bits are swapped and every
      // other bit is kept.
      int ownStyle = (int)AgentNative.GetWindowLongPtr(Handle, GwlStyle);

      if (target.Mode == DesktopMode.Fallback)
      {
         // Clearing WS_CHILD and setting the parent to zero turns the window back into a top-level
         // window, which is then pushed to the bottom of the z-order.
         AgentNative.SetWindowLongPtr(Handle, GwlStyle,
            new IntPtr((ownStyle & ~WsChild) | WsPopup));
         AgentNative.SetParent(Handle, nint.Zero);
         AgentNative.SetWindowPos(Handle, AgentNative.HWND_BOTTOM, 0, 0, 0, 0,
            SwpNoMove | SwpNoSize | SwpNoActivate);
         return;
      }

      // Als Kindfenster des Ziels einbetten.
      AgentNative.SetWindowLongPtr(Handle, GwlStyle,
         new IntPtr((ownStyle & ~WsPopup)
                    | WsChild
                    | WsClipSiblings));
      // The parent is set after the style becomes WS_CHILD.
      AgentNative.SetParent(Handle, target.Parent);

      if (target.Mode == DesktopMode.ProgmanChild)
      {
         // Inserting after the icons view puts the overlay directly below it among its siblings,
         // so the icons stay on top.
         AgentNative.SetWindowPos(Handle, target.IconsView, 0, 0, 0, 0,
            SwpNoMove | SwpNoSize | SwpNoActivate);
         if (target.WallpaperWorker != nint.Zero)
         {
            // Das Hintergrundbild unter das Overlay legen.
            AgentNative.SetWindowPos(target.WallpaperWorker, Handle, 0, 0, 0, 0,
               SwpNoMove | SwpNoSize | SwpNoActivate);
         }
      }
   }

   /// <summary>
   /// Zeichnet ein bereits mit Vorab-Alpha gefülltes 32-Bit-Bild auf den
   /// gewünschten Bildschirm-Punkt. Der Punkt ist immer bildschirmrelativ,
   /// die Einbettung übernimmt die Koordinatenumrechnung.
   /// </summary>
   public void Present(Bitmap bitmap, Point screen)
   {
      var point = new AgentNative.POINT(screen.X, screen.Y);
      // Child windows are positioned in their parent's client coordinates. If the parent's client
      // origin is at screen (-1920, 0), screen point (100, 50) becomes (2020, 50).
      if (_target.Mode != DesktopMode.Fallback && _target.Parent != nint.Zero)
      {
         AgentNative.ScreenToClient(_target.Parent, ref point);
      }

      // In the child modes, SWP_NOZORDER makes insertAfter irrelevant, so the stacking order set
      // in AttachTo is kept.
      nint insertAfter = _target.Mode == DesktopMode.Fallback ? AgentNative.HWND_BOTTOM : nint.Zero;
      uint swp = SwpNoActivate | SwpShowWindow | SwpNoOwnerZOrder
                 | (_target.Mode == DesktopMode.Fallback ? 0u : SwpNoZOrder);
      AgentNative.SetWindowPos(Handle, insertAfter, point.X, point.Y, bitmap.Width, bitmap.Height, swp);

      nint screenDc = AgentNative.GetDC(nint.Zero);
      nint memDc = AgentNative.CreateCompatibleDC(screenDc);
      nint hBitmap = nint.Zero;
      nint oldBitmap = nint.Zero;
      try
      {
         // The background passed is fully transparent.
         hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
         oldBitmap = AgentNative.SelectObject(memDc, hBitmap);
         var size = new AgentNative.SIZE(bitmap.Width, bitmap.Height);
         var source = new AgentNative.POINT(0, 0);
         var blend = new AgentNative.BLENDFUNCTION
         {
            BlendOp = AcSrcOver,
            BlendFlags = 0,
            SourceConstantAlpha = 255,
            AlphaFormat = AcSrcAlpha,
         };
         // On failure, Win32Exception takes the last Win32 error, and AgentContext catches it and
         // discards this window.
         if (!AgentNative.UpdateLayeredWindow(Handle, screenDc, nint.Zero, ref size, memDc, ref source, 0, ref blend,
               UlwAlpha))
         {
            throw new System.ComponentModel.Win32Exception();
         }
      }
      finally
      {
         // The previous object is selected back before DeleteObject, because a bitmap still
         // selected into a DC should not be deleted; the finally block also runs when the call
         // fails.
         if (oldBitmap != nint.Zero) AgentNative.SelectObject(memDc, oldBitmap);
         if (hBitmap != nint.Zero) AgentNative.DeleteObject(hBitmap);
         AgentNative.DeleteDC(memDc);
         AgentNative.ReleaseDC(nint.Zero, screenDc);
      }
   }

   protected override void WndProc(ref Message m)
   {
      switch (m.Msg)
      {
         case WmMouseActivate:
            // Klick annehmen, ohne das Fenster zu aktivieren.
            m.Result = new IntPtr(MaNoActivate);
            return;

         case WmNcHitTest:
            // Klicks an die darunterliegenden Fenster durchreichen.
            m.Result = new IntPtr(HtTransparent);
            return;

         // In Fallback mode, every z-order change is redirected to HWND_BOTTOM so the window never
         // rises above other windows; moves flagged SWP_NOZORDER pass through unchanged.
         case WmWindowPosChanging:
            if (_target.Mode == DesktopMode.Fallback)
            {
               var wp = Marshal.PtrToStructure<AgentNative.WINDOWPOS>(m.LParam);
               if ((wp.flags & SwpNoZOrder) == 0)
               {
                  wp.hwndInsertAfter = AgentNative.HWND_BOTTOM;
                  // The edited WINDOWPOS is written back into lParam so the system applies it.
                  Marshal.StructureToPtr(wp, m.LParam, fDeleteOld: false);
               }
            }
            break;
      }
      base.WndProc(ref m);
   }

   protected override void OnHandleChange()
   {
      base.OnHandleChange();
      // A zero handle means the window was destroyed outside Dispose, so IsAlive reports false
      // from then on.
      if (Handle == nint.Zero) _destroyed = true;
   }

   public void Dispose()
   {
      // The IsWindow check skips handles that are already gone, and _destroyed is set either way,
      // so a repeated Dispose does nothing harmful.
      if (Handle != nint.Zero && AgentNative.IsWindow(Handle))
      {
         DestroyHandle();
      }
      _destroyed = true;
   }
}
