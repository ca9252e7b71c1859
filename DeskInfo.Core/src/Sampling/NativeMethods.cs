using System.Runtime.InteropServices;

namespace DeskInfo.Core.Sampling;

/// <summary>Kernel32 calls of the sampler: CPU times, memory and the time since boot.</summary>
internal static class NativeMethods  {

  /// <summary>100 ns units split in two halves, as GetSystemTimes fills them</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct FILETIME {
    public uint dwLowDateTime;
    public uint dwHighDateTime;

    public ulong Value => ((ulong)dwHighDateTime << 32) | dwLowDateTime;
  }

  /// <summary>dwLength must be set to the size of the struct before the call</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct MEMORYSTATUSEX {
    public uint  dwLength;
    public uint  dwMemoryLoad;
    public ulong ullTotalPhys;
    public ulong ullAvailPhys;
    public ulong ullTotalPageFile;
    public ulong ullAvailPageFile;
    public ulong ullTotalVirtual;
    public ulong ullAvailVirtual;
    public ulong ullAvailExtendedVirtual;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

  [DllImport("kernel32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

  [DllImport("kernel32.dll")]
  public static extern ulong GetTickCount64();
}
