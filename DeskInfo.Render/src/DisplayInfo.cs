/*
 * Turns the primary monitor's effective DPI into a scale factor by finding that monitor from its
 * top-left corner through user32, then asking shcore for its horizontal DPI.
 */
using System.Runtime.InteropServices;

namespace DeskInfo.Render;

/// <summary>
/// Reads the effective DPI of the primary monitor as a scale factor. Falls back to 1, which
/// covers machines and Wine builds without <c>Shcore.dll</c>.
/// </summary>
public static class DisplayInfo
{
    private const int MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT point, int flags);

    [DllImport("shcore.dll", SetLastError = false)]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    public static float PrimaryScale()
    {
        Screen? primary = Screen.PrimaryScreen;
        if (primary is null)
        {
            return 1f;
        }

        // A missing shcore.dll or GetDpiForMonitor export surfaces as an exception at the call,
        // and both kinds are caught so the method still returns 1.
        try
        {
            var point = new POINT { X = primary.Bounds.Left, Y = primary.Bounds.Top };
            // A nonzero result is a failed call, and a zero DPI would give a zero scale, so both
            // fall through to 1.
            if (GetDpiForMonitor(MonitorFromPoint(point, MONITOR_DEFAULTTOPRIMARY), MDT_EFFECTIVE_DPI, out uint x, out _) == 0
                && x > 0)
            {
                // 96 DPI is scale 1, so 144 DPI gives 1.5.
                return x / 96f;
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        return 1f;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
