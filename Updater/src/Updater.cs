/*
 * Runs an update from the command line: it parses the arguments, checks that the MSI or setup file
 * exists, waits for or kills a given process, stops a named Windows service, runs msiexec or the
 * setup, and can then relaunch an application. Each stage that can fail has its own exit code: 10
 * bad arguments, 20 process still running, 30 installer missing, 50 installer failure or
 * unexpected error, 60 or 70 restart problems, and 80 service still running. The order matters
 * because the process and the service must be gone before the installer replaces their files, and
 * the restart follows only a successful install.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Holds the update sequence in Main and the helpers that build installer command lines and manage
/// processes; all settings travel in one parsed Options instance.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            // Parsing throws BadArgsException for missing or conflicting required options, which
            // the outer catch turns into exit code 10 with the usage text.
            var o = Options.Parse(args);
            // After parsing exactly one of the two paths is non-empty, so IsSetup selects which
            // file must exist.
            var installerPath = o.IsSetup ? o.SetupPath : o.MsiPath;
            if (!File.Exists(installerPath))
            {
                Console.Error.WriteLine((o.IsSetup ? "Setup not found: " : "MSI not found: ") + installerPath);
                return 30;
            }

            // Warte auf App-Prozess
            if (o.WaitPid is { } pid)
            {
                // A PID that no longer exists counts as exited, so a stale PID does not block the
                // update.
                var exited = WaitForProcessExit(pid, o.WaitSeconds);
                if (!exited)
                {
                    // With --kill the whole process tree is ended; without it a still-running
                    // process aborts with 20 before anything has changed.
                    if (o.KillIfRunning)
                    {
                        if (!TryKillProcessTree(pid))
                        {
                            Console.Error.WriteLine($"Process PID {pid} did not exit within {o.WaitSeconds}s and kill failed.");
                            return 20;
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine($"Process PID {pid} did not exit within {o.WaitSeconds}s.");
                        return 20;
                    }
                }
            }

            // owned Windows service of the app: the app does not stop it on exit, the installer would hit it
            if (!string.IsNullOrWhiteSpace(o.StopService))
            {
                // Null means stopped, not installed or not on Windows; any text is a reason and
                // ends the run with 80 before the installer starts.
                var stopError = ServiceStopper.Stop(o.StopService!, o.StopSeconds);
                if (stopError != null)
                {
                    Console.Error.WriteLine(stopError);
                    return 80;
                }
            }

            int installerExit;

            if (o.IsSetup)
            {
                var setupArgs = BuildSetupArgs(o);
                Console.WriteLine($"Running: {o.SetupPath} {setupArgs}");
                // RunProcess blocks until the setup exits; any non-zero code, including 40 when no
                // process could be started, becomes 50.
                installerExit = RunProcess(o.SetupPath, setupArgs);
                Console.WriteLine($"setup exit code: {installerExit}");
                if (installerExit != 0) { return 50; }
            }
            else
            {
                var msiArgs = BuildMsiExecArgs(o);

                Console.WriteLine($"Running: msiexec.exe {msiArgs}");
                installerExit = RunProcess("msiexec.exe", msiArgs);
                Console.WriteLine($"msiexec exit code: {installerExit}");

                // Both reboot codes count as success, so the restart below still runs and the code
                // is passed on as the result.
                switch (installerExit)
                {
                    case 0:
                    case 3010: // ERROR_SUCCESS_REBOOT_REQUIRED
                    case 1641: // ERROR_SUCCESS_REBOOT_INITIATED
                        break;

                    default:
                        return 50;
                }
            }

            if (o.Restart)
            {
                // Parse already rejects --restart without --app, so this return of 70 cannot be
                // reached through Parse.
                if (string.IsNullOrWhiteSpace(o.AppPath))
                {
                    return 70;
                }

                try
                {
                    // Shell execution with the app folder as working directory starts the app from
                    // its own location; the updater does not wait for it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = o.AppPath,
                        Arguments = o.AppArgs ?? "",
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(o.AppPath) ?? Environment.CurrentDirectory
                    });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Restart failed: {ex}");
                    return 60;
                }
            }

            // Only 0, 3010 or 1641 reach this point, so a pending reboot from msiexec shows up as
            // the process exit code.
            return installerExit == 0 ? 0 : installerExit;
        }
        catch (Options.BadArgsException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Options.Usage);
            return 10;
        }
        catch (Exception ex)
        {
            // Any other exception, for example from starting the installer, is printed in full and
            // reported as 50, the same code as a failed install.
            Console.Error.WriteLine(ex.ToString());
            return 50;
        }
    }

    /// <summary>
    /// Leaves out empty parts so no double spaces appear. Example: --msi C:\Temp\App.msi --silent
    /// --app "C:\Program Files\App\App.exe" gives /i C:\Temp\App.msi /qn /norestart
    /// TARGETDIR="C:\Program Files\App\".
    /// </summary>
    private static string BuildMsiExecArgs(Options o)
    {
        var msi = Quote(o.MsiPath);
        var uiArgs = o.Silent ? "/qn" : "";
        var logArgs = string.IsNullOrWhiteSpace(o.LogPath) ? "" : $"/l*v {Quote(o.LogPath)}";
        // the installer does not know the install folder; without this a DEFAULTFOLDER-style MSI lands empty
        var targetDir = o.TargetDir;
        // An explicit --target-dir wins; otherwise the folder of --app is used, and with neither
        // one TARGETDIR is left out.
        if (string.IsNullOrWhiteSpace(targetDir) && !string.IsNullOrWhiteSpace(o.AppPath)) { targetDir = Path.GetDirectoryName(o.AppPath); }
        var targetArgs = string.IsNullOrWhiteSpace(targetDir) ? "" : $"TARGETDIR={Quote(EnsureTrailingBackslash(targetDir!))}";
        return string.Join(" ", new[] { "/i", msi, uiArgs, "/norestart", logArgs, targetArgs }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    private static string BuildSetupArgs(Options o)
    {
        // /SUPPRESSMSGBOXES+/CLOSEAPPLICATIONS so the wizard waits for the owned app instead of asking
        var logArgs = string.IsNullOrWhiteSpace(o.LogPath) ? "" : $"/LOG={Quote(o.LogPath)}";
        // /DIR comes only from an explicit --target-dir, with no fallback to the app folder as in
        // the msiexec case.
        var dirArgs = string.IsNullOrWhiteSpace(o.TargetDir) ? "" : $"/DIR={Quote(o.TargetDir)}";
        return string.Join(" ", new[] { o.Silent ? "/VERYSILENT" : "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", logArgs, dirArgs }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Returns true if the process exits within the timeout or no longer exists; waitSeconds is at
    /// most 600 after parsing, so the millisecond product stays in int range.
    /// </summary>
    private static bool WaitForProcessExit(int pid, int waitSeconds)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            if (proc.HasExited)
            {
                return true;
            }

            return proc.WaitForExit(waitSeconds * 1000);
        }
        catch (ArgumentException)
        {
            // process already gone – fine
            return true;
        }
    }

    /// <summary>
    /// Returns true only when the process is gone afterwards; any exception, such as missing
    /// rights, yields false, so Main exits with 20.
    /// </summary>
    private static bool TryKillProcessTree(int pid)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            if (proc.HasExited)
            {
                return true;
            }

            // Kill whole tree – safer for app launchers / child processes
            proc.Kill(entireProcessTree: true);
            // The exit is awaited for up to 15 seconds after Kill, and HasExited decides the
            // result.
            proc.WaitForExit(15000);
            return proc.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the program through the shell and blocks until it exits, returning its exit code, or
    /// 40 when Process.Start gives no process object.
    /// </summary>
    private static int RunProcess(string file, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            Arguments = arguments,
            UseShellExecute = true
        };

        using var proc = Process.Start(psi);
        if (proc == null)
        {
            return 40;
        }

        proc.WaitForExit();
        return proc.ExitCode;
    }

    /// <summary>
    /// Adds double quotes only when the value contains a space: C:\Temp\App.msi stays bare, while
    /// C:\Program Files\App.msi gets quotes.
    /// </summary>
    private static string Quote(string s) => s.Contains(' ') ? $"\"{s}\"" : s;

    /// <summary>
    /// Appends one backslash unless the path is blank or already ends in one, so C:\App becomes
    /// C:\App\ for TARGETDIR.
    /// </summary>
    private static string? EnsureTrailingBackslash(string path)
        => string.IsNullOrWhiteSpace(path) || path.EndsWith("\\", StringComparison.Ordinal) ? path : path + "\\";

    /// <summary>
    /// Holds the parsed command line; Parse sets every property, and its defaults match the
    /// initialisers here.
    /// </summary>
    private sealed class Options
    {
        public string MsiPath { get; init; } = "";
        public string SetupPath { get; init; } = "";            // Inno installer instead of an MSI
        public bool IsSetup => SetupPath.Length > 0;
        public bool Silent { get; init; }
        public int? WaitPid { get; init; }
        public int WaitSeconds { get; init; } = 30;
        public bool KillIfRunning { get; init; }
        public bool Restart { get; init; }
        public string? AppPath { get; init; }
        public string? AppArgs { get; init; }
        public string? LogPath { get; init; }
        public string? TargetDir { get; init; }
        public string? StopService { get; init; }
        public int StopSeconds { get; init; } = 90;

        public static Options Parse(string[] args)
        {
            var msi = Arg("--msi");
            var setup = Arg("--setup");
            if (msi is null && setup is null) { throw new BadArgsException("Missing --msi or --setup"); }
            if (msi is not null && setup is not null) { throw new BadArgsException("Use either --msi or --setup, not both"); }

            int? waitPid = null;
            // A value that is not an integer is ignored, which leaves no PID to wait for instead
            // of failing the parse.
            if (Arg("--wait-pid") is { } pidStr && int.TryParse(pidStr, out var pid))
            {
                waitPid = pid;
            }

            var waitSeconds = 30;
            if (Arg("--wait-seconds") is { } waitStr && int.TryParse(waitStr, out var waitParsed))
            {
                // Clamped to 1..600, so --wait-seconds 0 becomes 1 and 5000 becomes 600.
                waitSeconds = Math.Clamp(waitParsed, 1, 600);
            }

            var stopSeconds = 90;
            if (Arg("--stop-seconds") is { } stopStr && int.TryParse(stopStr, out var stopParsed))
            {
                // Clamped to 5..600 seconds, so a value of 2 still gives the service five seconds.
                stopSeconds = Math.Clamp(stopParsed, 5, 600);
            }

            var restart = Has("--restart");
            var app = Arg("--app");
            var appArgs = Arg("--app-args");
            // A restart without an app path is an argument error with exit code 10, not a runtime
            // failure.
            if (restart && string.IsNullOrWhiteSpace(app))
            {
                throw new BadArgsException("Missing --app (required when --restart is set)");
            }

            return new Options
            {
                MsiPath = msi ?? "",
                SetupPath = setup ?? "",
                Silent = Has("--silent"),
                WaitPid = waitPid,
                WaitSeconds = waitSeconds,
                KillIfRunning = Has("--kill"),
                Restart = restart,
                AppPath = app,
                AppArgs = appArgs,
                LogPath = Arg("--log"),
                TargetDir = Arg("--target-dir"),
                StopService = Arg("--stop-service"),
                StopSeconds = stopSeconds
            };

            string? Arg(string name)
            {
                // Finds the first exact, case-sensitive match that is not itself the value of
                // --app-args; -1 is the default when no match is found.
                var i = Enumerable.Range(0, args.Length).FirstOrDefault(j => args[j] == name && !AppArgsValue(j), -1);
                if (i < 0) { return null; }
                // An option given as the last token has no value and throws; otherwise the next
                // token is taken even if it starts with --.
                return i + 1 < args.Length ? args[i + 1] : throw new BadArgsException($"Missing value for {name}");
            }

            // Flags match case-insensitively, so --SILENT counts as --silent, while options read
            // by Arg need the exact spelling.
            bool Has(string name) => Enumerable.Range(0, args.Length).Any(j => string.Equals(args[j], name, StringComparison.OrdinalIgnoreCase) && !AppArgsValue(j));

            // The token after --app-args belongs to the app, even when it looks like an option.
            bool AppArgsValue(int i) => i > 0 && args[i - 1] == "--app-args";
        }

        /// <summary>
        /// Marks a command-line problem; Main catches it separately to print the usage and return
        /// 10.
        /// </summary>
        public sealed class BadArgsException : Exception
        {
            public BadArgsException(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// Printed after any argument error; the doubled quotes are verbatim-string escapes that
        /// print single quote characters.
        /// </summary>
        public static readonly string Usage =
            @"Updater.exe --msi <path> | --setup <path> [--silent] [--wait-pid <pid>] [--wait-seconds <n>] [--kill]
            [--restart --app <path> [--app-args <args>]] [--log <msi.log>]
            [--target-dir <folder>] [--stop-service <name> [--stop-seconds <n>]]

  --setup         an Inno setup exe instead of an MSI (/SILENT, with --silent /VERYSILENT; /LOG with --log)
  --target-dir    TARGETDIR for msiexec (default: the folder of --app), /DIR for an Inno setup (default: none)
  --stop-service  stop this Windows service before msiexec (not installed or stopped = fine); after
                  --stop-seconds (default 90) its process is ended, exit code 80 if it still runs

Examples:
  Updater.exe --msi ""C:\Temp\App.msi"" --silent --wait-pid 1234 --kill --restart --app ""C:\Program Files\App\App.exe""
  Updater.exe --msi ""C:\Temp\App.msi"" --log ""C:\Temp\msi.log""
  Updater.exe --setup ""C:\Temp\DeskInfo-Setup-0.2.0.exe"" --wait-pid 1234 --kill --restart
              --app ""C:\SyvaZa Interactive\DeskInfo\DeskInfo.exe"" --log ""C:\Temp\setup.log""
  Updater.exe --msi ""C:\Temp\AutoBak.msi"" --wait-pid 1234 --kill --stop-service AutoBakServer --restart
              --app ""C:\Program Files\AutoBakServer\Gui\AutoBakServerGui.exe"" --target-dir ""C:\Program Files\AutoBakServer""";
    }
}

/// <summary>
///     Stops an owned Windows service before the installer runs.
///     The applications do not stop their service on exit, so the installer would not be allowed to copy its files.
/// </summary>
internal static class ServiceStopper
{
    /// <summary>
    /// Access rights, control code, state and error values of the Windows service control API, used
    /// by name below.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceStopped = 0x00000001;
    /// <summary>
    /// Info level for QueryServiceStatusEx that fills a ServiceStatusProcess.
    /// </summary>
    private const int ScStatusProcessInfo = 0;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;

    /// <summary>
    /// Sequential layout so ControlService can write its seven status fields in place; the caller
    /// discards them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>
    /// Has the same fields as ServiceStatus plus process id and flags; Query passes its marshalled
    /// size as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>
    /// Null machine and database names connect to the local manager and its default database.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenServiceW(nint scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int level, out ServiceStatusProcess buffer, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    ///     Stops <paramref name="name"/> and waits up to <paramref name="waitSeconds"/>.
    ///     Not installed or already stopped counts as success. Returns null on success, an error text otherwise.
    /// </summary>
    public static string? Stop(string name, int waitSeconds)
    {
        // On other platforms there is no service to stop, so this reports success.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            return $"Service control manager not available (error {Marshal.GetLastWin32Error()}).";
        }

        try
        {
            // Requests only stop and query rights; the last Win32 error then tells an unknown
            // service apart from other failures.
            var service = OpenServiceW(manager, name, ServiceStop | ServiceQueryStatus);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorServiceDoesNotExist)
                {
                    Console.WriteLine($"Service {name} is not installed.");
                    return null;
                }

                return $"Service {name} cannot be opened (error {error}; the Updater must run elevated).";
            }

            try
            {
                // The first query decides whether a stop is needed at all.
                if (!Query(service, out var status))
                {
                    return $"Service {name}: status not readable (error {Marshal.GetLastWin32Error()}).";
                }

                if (status.CurrentState == ServiceStopped)
                {
                    Console.WriteLine($"Service {name} is stopped.");
                    return null;
                }

                Console.WriteLine($"Stopping service {name} ...");
                // Error 1062 means the service stopped between the query and the request; other
                // errors are logged and the wait still runs.
                if (!ControlService(service, ServiceControlStop, out _))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == ErrorServiceNotActive)
                    {
                        return null;
                    }

                    Console.WriteLine($"Stop request answered with error {error}, waiting anyway.");
                }

                // Polls until the service is stopped or the --stop-seconds time, 90 by default,
                // runs out.
                if (WaitStopped(service, TimeSpan.FromSeconds(waitSeconds)))
                {
                    Console.WriteLine($"Service {name} stopped.");
                    return null;
                }

                // hard stop: end the whole service process, a wedged service must not block the update
                if (Query(service, out status) && status.ProcessId != 0)
                {
                    // ProcessId comes from a fresh query; when it is 0 or the query fails nothing
                    // is killed, and only the final wait remains.
                    Console.WriteLine($"Service {name} did not stop within {waitSeconds} s, ending process {status.ProcessId} ...");
                    try
                    {
                        // Only the service's own process is ended, not a process tree.
                        using var process = Process.GetProcessById((int)status.ProcessId);
                        process.Kill();
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        // already gone or not killable (other session) – run down, the timeout below decides
                    }
                }

                // A final 15-second wait decides; with the defaults the worst case is about 90
                // plus 15 seconds before Main returns 80.
                return WaitStopped(service, TimeSpan.FromSeconds(15)) ? null : $"Service {name} did not stop.";
            }
            finally
            {
                // The service handle is closed before the manager handle on every return path
                // inside.
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// The status is meaningful only when the returned success flag is true.
    /// </summary>
    private static bool Query(nint service, out ServiceStatusProcess status)
        => QueryServiceStatusEx(service, ScStatusProcessInfo, out status, Marshal.SizeOf<ServiceStatusProcess>(), out _);

    /// <summary>
    /// Queries before it checks the clock, so even a zero timeout gets one status read; a failed
    /// query counts as not yet stopped.
    /// </summary>
    private static bool WaitStopped(nint service, TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            if (Query(service, out var status) && status.CurrentState == ServiceStopped)
            {
                return true;
            }

            if (stopwatch.Elapsed >= timeout)
            {
                return false;
            }

            // Half-second polling means a 90-second wait makes about 180 status queries.
            Thread.Sleep(500);
        }
    }
}
