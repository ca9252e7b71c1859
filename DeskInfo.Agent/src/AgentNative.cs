using System.Runtime.InteropServices;

namespace DeskInfo.Agent;

/// <summary>
/// User32- und GDI-Aufrufe für das Einbetten in den Desktop und das Zeichnen mit
/// UpdateLayeredWindow.
/// </summary>
internal static class AgentNative
{
   public static readonly nint HWND_BOTTOM = 1;

   public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

   [StructLayout(LayoutKind.Sequential)]
   public struct POINT
   {
      public int X;
      public int Y;

      public POINT(int x, int y)
      {
         X = x;
         Y = y;
      }
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct SIZE
   {
      public int Cx;
      public int Cy;

      public SIZE(int cx, int cy)
      {
         Cx = cx;
         Cy = cy;
      }
   }

   [StructLayout(LayoutKind.Sequential, Pack = 1)]
   public struct BLENDFUNCTION
   {
      public byte BlendOp;
      public byte BlendFlags;
      public byte SourceConstantAlpha;
      public byte AlphaFormat;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct WINDOWPOS
   {
      public nint hwnd;
      public nint hwndInsertAfter;
      public int x;
      public int y;
      public int cx;
      public int cy;
      public uint flags;
   }

   [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
   public static extern nint FindWindow(string? className, string? windowName);

   [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowExW")]
   public static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

   [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
   public static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

   [DllImport("user32.dll")]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

   [DllImport("user32.dll")]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool IsWindow(nint hwnd);

   [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
   private static extern int GetWindowLong32(nint hwnd, int index);

   [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
   private static extern nint GetWindowLongPtr64(nint hwnd, int index);

   [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
   private static extern int SetWindowLong32(nint hwnd, int index, int value);

   [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
   private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);

   /// <summary>32-Bit-Prozesse kennen nur GetWindowLong.</summary>
   public static IntPtr GetWindowLongPtr(nint hwnd, int index) =>
      IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : new IntPtr(GetWindowLong32(hwnd, index));

   public static IntPtr SetWindowLongPtr(nint hwnd, int index, IntPtr value) =>
      IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, value) : new IntPtr(SetWindowLong32(hwnd, index, value.ToInt32()));

   [DllImport("user32.dll", SetLastError = true)]
   public static extern nint SetParent(nint child, nint newParent);

   [DllImport("user32.dll", SetLastError = true)]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

   [DllImport("user32.dll")]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool ScreenToClient(nint hwnd, ref POINT point);

   [DllImport("user32.dll")]
   public static extern nint GetDC(nint hwnd);

   [DllImport("user32.dll")]
   public static extern int ReleaseDC(nint hwnd, nint dc);

   [DllImport("user32.dll", SetLastError = true)]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool UpdateLayeredWindow(nint hwnd, nint dstDc, nint dstPoint, ref SIZE size, nint srcDc,
      ref POINT srcPoint, int colorKey, ref BLENDFUNCTION blend, int flags);

   [DllImport("gdi32.dll")]
   public static extern nint CreateCompatibleDC(nint dc);

   [DllImport("gdi32.dll")]
   public static extern nint SelectObject(nint dc, nint gdiObject);

   [DllImport("gdi32.dll")]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool DeleteObject(nint gdiObject);

   [DllImport("gdi32.dll")]
   [return: MarshalAs(UnmanagedType.Bool)]
   public static extern bool DeleteDC(nint dc);
}
