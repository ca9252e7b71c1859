using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace DeskInfo.Core.Sessions;

/// <summary>
/// Runs one user agent per active session. Each call looks for sessions without an agent and starts one there. An agent that dies is restarted; one that keeps ending is held back for a while.
/// </summary>
public sealed class AgentLauncher  {

  /// <summary>Name of the agent executable next to the service</summary>
  public const string AgentExeName = "DeskInfoAgent.exe";

  /// <summary>Argument passed to every agent started from here</summary>
  public const string AgentArgument = "--from-service";

  /// <summary>Added when the agent is started outside the service, i.e. on a developer machine.</summary>
  public const string DevAgentArgument = "--dev";

  /// <summary>Held back when the agent in a session has been started this many times over the window below</summary>
  private const int MaxStartsInWindow  = 5;
  /// <summary>
  /// Starts older than this window do not count towards MaxStartsInWindow. With 5 starts in 2
  /// minutes, the session is held back until 5 minutes after the latest of them.
  /// </summary>
  private static readonly TimeSpan StartWindow = TimeSpan.FromMinutes(2);

  /// <summary>For this long after a loop</summary>
  private static readonly TimeSpan HoldBack    = TimeSpan.FromMinutes(5);

  /// <summary>
  /// Error returned when a session has no signed-in user. It is reported once and does not count as
  /// a start.
  /// </summary>
  private const int  ErrorNoToken             = 1008;
  /// <summary>
  /// The token constants and creation flags are the Win32 values passed to DuplicateTokenEx and
  /// CreateProcessAsUser below.
  /// </summary>
  private const uint MaximumAllowed           = 0x02000000;
  private const int  SecurityImpersonation    = 2;
  private const int  TokenPrimary             = 1;
  /// <summary>
  /// Required because the block from CreateEnvironmentBlock is Unicode. Without it the child would
  /// misread its environment.
  /// </summary>
  private const uint CreateUnicodeEnvironment = 0x00000400;
  private const uint CreateNoWindow           = 0x08000000;

  private readonly ILogger _log;
  private readonly bool    _isSystem;

  /// <summary>
  /// Keeps the missing-executable error to one log line, since EnsureAgents is called repeatedly.
  /// </summary>
  private bool _missingReported;

  /// <summary>Last modified time of the agent executable, to notice a replaced build</summary>
  private DateTime _agentWritten;

  /// <summary>Recent starts per session, to notice an agent that keeps ending.</summary>
  private readonly Dictionary<int, List<DateTime>> _starts = new();

  /// <summary>Sessions that have no signed in user yet: report only the first time.</summary>
  private readonly HashSet<int> _noToken = new();

  public AgentLauncher(ILogger<AgentLauncher> log) {
    _log        = log;
    using var identity = WindowsIdentity.GetCurrent();
    _isSystem   = identity.IsSystem;
    // Resolved once. A build that appears later is not picked up until a new instance is created.
    AgentPath   = FindAgent(_isSystem);
  }

  /// <summary>Full path of the agent executable being looked for</summary>
  public string AgentPath { get; }

  /// <summary>How many agents are running</summary>
  public int RunningCount { get; private set; }

  /// <summary>Starts an agent for every session where there is not one</summary>
  public void EnsureAgents() {
    // An empty path means FindAgent found nothing, so there is nothing to start.
    if ( AgentPath.Length == 0 ) {
      if ( _missingReported == false ) {
        _log.LogError("{Exe} not found next to the service: no overlay can be shown.", AgentExeName);
      }
      _missingReported = true;
      return;
    }

    // A replaced executable gets a fresh start history, so a new build is not held back for the
    // failures of the old one.
    var written = File.GetLastWriteTimeUtc(AgentPath);
    if ( written != _agentWritten ) {
      if ( _starts.Count > 0 ) {
        _log.LogInformation("{Exe} changed, start history cleared.", AgentExeName);
      }
      _agentWritten = written;
      _starts.Clear();
    }

    var running = RunningAgents();
    // Counted before the handles are disposed. Only the session keys of running are used after
    // this point.
    RunningCount = running.Values.Sum(l => l.Count);
    foreach ( var list in running.Values ) {
      foreach ( var process in list ) {
        process.Dispose();
      }
    }

    // Without SYSTEM rights only the own session can be served. As SYSTEM every active session is
    // served.
    List<int> sessions = _isSystem == false
      ? new List<int>(1) { Process.GetCurrentProcess().SessionId }
      : SessionNative.ActiveSessions();
    // Drops sessions that have ended, so a session id reused later logs its missing user again.
    _noToken.IntersectWith(sessions);

    foreach ( var session in sessions ) {
      // A session with an agent already running is skipped even if it is in its hold-back period.
      if ( running.ContainsKey(session) == false && HeldBack(session) == false ) {
        Start(session);
      }
    }
  }

  /// <summary>Ends all agents</summary>
  /// <returns>How many were ended</returns>
  public int StopAll() {
    var ended = 0;
    foreach ( var list in RunningAgents().Values ) {
      foreach ( var process in list ) {
        try {
          // Kill can throw if the process has already exited. That case is logged and does not
          // count as ended.
          process.Kill();
          process.WaitForExit(3000);
          ended++;
        } catch (Exception exc) when ( exc is InvalidOperationException or System.ComponentModel.Win32Exception ) {
          _log.LogWarning("Agent {Pid} could not be ended: {Message}", process.Id, exc.Message);
        } finally {
          process.Dispose();
        }
      }
    }
    // Reset without re-reading. The next EnsureAgents recounts.
    RunningCount = 0;
    return ended;
  }

  /// <summary>Running agents, grouped by session. Always call Dispose.</summary>
  private Dictionary<int, List<Process>> RunningAgents() {
    var result = new Dictionary<int, List<Process>>();
    foreach ( var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AgentExeName)) ) {
      // Only the executable we have shipped, not another one that happens to have the same name.
      var image = SessionNative.ImagePath(process.Id);
      // ImagePath is null when the image cannot be read. Such processes are treated as not ours.
      if ( image == null || string.Equals(Path.GetFullPath(image), AgentPath, StringComparison.OrdinalIgnoreCase) == false ) {
        process.Dispose();
        continue;
      }
      if ( result.TryGetValue(process.SessionId, out var list) == false ) {
        result[process.SessionId] = list = new List<Process>();
      }
      list.Add(process);
    }
    return result;
  }

  /// <summary>True while the agent of a session is held back after too many recent starts. Removes expired entries from the record.</summary>
  private bool HeldBack(int session) {
    if ( _starts.TryGetValue(session, out var list) == false ) {
      return false;
    }
    var now = DateTime.UtcNow;
    // Entries older than the hold-back period plus the start window can no longer affect any
    // decision, so the list stays small.
    list.RemoveAll(t => now - t > HoldBack + StartWindow);
    // Both conditions are needed. A burst of starts (counted back from the last start) holds the
    // session back, and the hold ends 5 minutes after the last start.
    var last = list.DefaultIfEmpty().Max();
    return list.Count(t => last - t <= StartWindow) >= MaxStartsInWindow
        && now - last < HoldBack;
  }

  private void Start(int session) {
    if ( _starts.TryGetValue(session, out var list) == false ) {
      _starts[session] = list = new List<DateTime>();
    }
    try {
      var pid = _isSystem
        ? StartAsSessionUser(session)
        : StartHere();
      // Zero means no user token. It is not recorded, so waiting for a logon never leads to a
      // hold-back.
      if ( pid == 0 ) {
        return; // session without a signed in user: no point in remembering
      }
      list.Add(DateTime.UtcNow);
      _noToken.Remove(session);
      if ( list.Count >= MaxStartsInWindow ) {
        _log.LogWarning("Agent in session {Session} keeps ending ({Count} starts): held back for a while.", session, list.Count);
      } else {
        _log.LogInformation("Agent started in session {Session} (pid {Pid}).", session, pid);
      }
    } catch (System.ComponentModel.Win32Exception exc) {
      // A failed start counts like a start, so a session that fails every time is also held back.
      list.Add(DateTime.UtcNow);
      _log.LogError("Agent could not be started in session {Session}: {Message} ({Code})", session, exc.Message, exc.NativeErrorCode);
    }
  }

  /// <summary>Not running as SYSTEM: the agent is started directly in this session.</summary>
  private int StartHere() {
    var si = new ProcessStartInfo(AgentPath, AgentArgument + " " + DevAgentArgument) {
      UseShellExecute = false,
    };
    // Only the id is needed. The handle is released at once, and Process.Start can return null.
    using var process = Process.Start(si);
    return process?.Id ?? 0;
  }

  /// <summary>Started as the session's own user, as the SYSTEM account can not draw on the desktop.</summary>
  private int StartAsSessionUser(int session) {
    if ( SessionNative.WTSQueryUserToken(session, out var userToken) == false ) {
      var error = Marshal.GetLastWin32Error();
      if ( error == ErrorNoToken ) {
        if ( _noToken.Add(session) ) {
          _log.LogDebug("Session {Session} has no signed in user yet.", session);
        }
        return 0;
      }
      // Any other error is raised to Start, where it is logged and counted.
      throw new System.ComponentModel.Win32Exception(error);
    }

    var token       = IntPtr.Zero;
    var environment = IntPtr.Zero;
    var commandLine = IntPtr.Zero;
    try {
      // A primary token of the session user is needed to start a process as that user.
      if ( SessionNative.DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token) == false ) {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      }
      if ( SessionNative.CreateEnvironmentBlock(out environment, token, false) == false ) {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      }

      var startup        = new SessionNative.STARTUPINFO {
        cb      = Marshal.SizeOf<SessionNative.STARTUPINFO>(),
        lpDesktop = "winsta0\\default", // The interactive desktop of the session.
      };
      // The quoted path keeps a path with spaces as one argument. The buffer is writable because
      // CreateProcessAsUser may modify the command line.
      commandLine = Marshal.StringToHGlobalUni("\"" + AgentPath + "\" " + AgentArgument);

      if ( SessionNative.CreateProcessAsUser(
             token,
             AgentPath,
             commandLine,
             IntPtr.Zero,
             IntPtr.Zero,
             false,
             CreateUnicodeEnvironment | CreateNoWindow,
             environment,
             Path.GetDirectoryName(AgentPath),
             ref startup,
             out var info ) == false ) {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      }

      // The agent is not waited on. Both handles are closed so they do not leak on every start.
      SessionNative.CloseHandle(info.hThread);
      SessionNative.CloseHandle(info.hProcess);
      return info.dwProcessId;
    } finally {
      if ( commandLine != IntPtr.Zero ) {
        Marshal.FreeHGlobal(commandLine);
      }
      if ( environment != IntPtr.Zero ) {
        SessionNative.DestroyEnvironmentBlock(environment);
      }
      if ( token != IntPtr.Zero ) {
        SessionNative.CloseHandle(token);
      }
      // userToken is always valid here, because the early return happens before the try.
      SessionNative.CloseHandle(userToken);
    }
  }

  /// <summary>Agent executable: next to this binary. Outside the service, falls back to the newest build under a DeskInfo.Agent\bin folder found by walking upwards.</summary>
  private static string FindAgent(bool isSystem) {
    var here = Path.Combine(AppContext.BaseDirectory, AgentExeName);
    if ( File.Exists(here) ) {
      return Path.GetFullPath(here);
    }
    if ( isSystem == true ) {
      return string.Empty; // The service only uses the executable beside it.
    }
    for ( var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent ) {
      var build = Path.Combine(dir.FullName, "DeskInfo.Agent", "bin");
      if ( Directory.Exists(build) == false ) {
        continue;
      }
      // Only the first bin folder found while walking upward is searched. If it holds no agent the
      // result is empty, and no higher folder is tried.
      return Directory.GetFiles(build, AgentExeName, SearchOption.AllDirectories)
        .Select(f => new FileInfo(f))
        .OrderByDescending(f => f.LastWriteTimeUtc)
        .FirstOrDefault()?.FullName ?? string.Empty;
    }
    return string.Empty;
  }
}
