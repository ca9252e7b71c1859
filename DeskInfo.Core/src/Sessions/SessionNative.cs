using System.Runtime.InteropServices;
using System.Text;

namespace DeskInfo.Core.Sessions;

/// <summary>Win32 calls for sessions, user tokens and processes in other sessions.</summary>
internal static class SessionNative  {

  /// <summary>
  /// The WTS_CONNECTSTATE_CLASS value for a session with a logged-on user attached. ActiveSessions
  /// keeps only sessions in this state.
  /// </summary>
  private const int  WTSActive                      = 0;
  /// <summary>
  /// PROCESS_QUERY_LIMITED_INFORMATION is the narrowest right that QueryFullProcessImageName
  /// accepts, so the open succeeds for more processes than a full query right would.
  /// </summary>
  private const uint ProcessQueryLimitedInformation = 0x1000;

  /// <summary>
  /// Field order and types mirror the native STARTUPINFOW. cb must hold Marshal.SizeOf of this
  /// struct before the call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct STARTUPINFO {
    public int    cb;
    public string? lpReserved;
    public string? lpDesktop;
    public string? lpTitle;
    public int    dwX;
    public int    dwY;
    public int    dwXSize;
    public int    dwYSize;
    public int    dwXCountChars;
    public int    dwYCountChars;
    public int    dwFillAttribute;
    public int    dwFlags;
    public short  wShowWindow;
    public short  cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct PROCESS_INFORMATION {
    public IntPtr hProcess;
    public IntPtr hThread;
    public int    dwProcessId;
    public int    dwThreadId;
  }

  /// <summary>
  /// This must keep the native layout, because ActiveSessions steps through the returned array by
  /// Marshal.SizeOf of this struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WTS_SESSION_INFO {
    public int     SessionId;
    public string? pWinStationName;
    public int     State;
  }

  [DllImport("wtsapi32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

  /// <summary>
  /// reserved must be 0 and version must be 1. The returned array is released only through
  /// WTSFreeMemory.
  /// </summary>
  [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

  [DllImport("wtsapi32.dll")]
  private static extern void WTSFreeMemory(IntPtr memory);

  [DllImport("advapi32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

  /// <summary>
  /// An environment block from CreateEnvironmentBlock is Unicode, so a caller that passes one also
  /// sets CREATE_UNICODE_ENVIRONMENT in creationFlags.
  /// </summary>
  [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool CreateProcessAsUser(
    IntPtr token, string application, IntPtr commandLine, IntPtr processAttributes, IntPtr threadAttributes,
    [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
    ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

  [DllImport("userenv.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, [MarshalAs(UnmanagedType.Bool)] bool inherit);

  [DllImport("userenv.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool DestroyEnvironmentBlock(IntPtr environment);

  [DllImport("kernel32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool CloseHandle(IntPtr handle);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int processId);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

  /// <summary>Ids of the sessions with a user at the console or a remote connection</summary>
  public static List<int> ActiveSessions() {
    var result = new List<int>();
    // IntPtr.Zero means the local server. On failure nothing is freed and the list comes back
    // empty.
    if ( WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count) == false ) {
      return result;
    }
    try {
      var size = Marshal.SizeOf<WTS_SESSION_INFO>();
      // Entry i starts i * size bytes in. In a 64-bit process each entry is 24 bytes, so the third
      // entry starts at offset 48.
      for ( var i = 0; i < count; i++ ) {
        var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
        if ( info.State == WTSActive ) {
          result.Add(info.SessionId);
        }
      }
    } finally {
      // This runs even if marshalling an entry throws, so the array is always released.
      WTSFreeMemory(buffer);
    }
    return result;
  }

  /// <summary>Full path of a process's executable, null when it cannot be read</summary>
  public static string? ImagePath(int processId) {
    var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
    if ( process == IntPtr.Zero ) {
      return null;
    }
    try {
      // size counts characters: the buffer capacity on the way in, and the written length without
      // the terminator on the way out. A longer path makes the call fail and gives null.
      var size = 1024;
      var name = new StringBuilder(size);
      return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
    } finally {
      CloseHandle(process);
    }
  }
}
