/*
 * Runs one administrative action chosen by the first argument and turns the outcome into an exit
 * code: 0 on success, 1 when one of the caught exception types escapes, 2 without administrator
 * rights and 3 for an unknown or incomplete command. Service actions go through ServiceManager and
 * preset actions through PresetStore. Every step is reported through a SetupLog that writes to the
 * console and, when it can, to a daily file. The log is created before the rights check, so a
 * refusal is recorded too, and it is disposed when Run returns.
 */
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Config;
using DeskInfo.Core.Presets;
using DeskInfo.Core.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskInfo.Service.Setup;

/// <summary>
/// Administrative command line actions, e.g.
/// <c>DeskInfoService.exe --install</c>.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// Upper bound for each wait on a service state change in ServiceManager.Start and Stop; a
    /// state not reached within 30 seconds raises a TimeoutException, which Run reports with exit
    /// code 1.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public static int Run(string[] args)
    {
        var paths = AppPaths.CreateDefault();
        using var log = new SetupLog(paths);
        try
        {
            if (!IsAdmin())
            {
                log.Write("Admin rights are required.");
                return 2;
            }
            paths.EnsureCreated(true);

            // The command is matched case-insensitively, and --import and --activate without a
            // second argument fall through to Usage. For --import, the --activate flag only counts
            // after the file name, so --import a.json --activate imports and activates the preset.
            return args[0].ToLowerInvariant() switch
            {
                "--install" => Install(log),
                "--uninstall" => Uninstall(log),
                "--stop" => StopAll(log),
                "--start" => StartService(log),
                "--import" when args.Length >= 2
                    => Import(paths, log, args[1], args.Skip(2)
                        .Contains("--activate", StringComparer.OrdinalIgnoreCase)),
                "--activate" when args.Length >= 2 => Activate(paths, log, args[1]),
                _ => Usage(log)
            };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
            or UnauthorizedAccessException or TimeoutException or PresetStoreException or JsonException
            or InvalidOperationException)
        {
            log.Write("FAILED: " + ex.Message);
            return 1;
        }
    }

    private static int Install(SetupLog log)
    {
        // The path of the running exe becomes the service binary, so the copy that runs --install
        // is the one the service manager later starts.
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Path of the service exe unknown.");

        var created = ServiceManager.InstallOrUpdate(exe);
        log.Write(created ? "Service created: " + exe : "Service updated: " + exe);

        ServiceManager.Start(Wait);
        log.Write("Service started.");
        return 0;
    }

    private static int Uninstall(SetupLog log)
    {
        // Stopping comes first, including the per-session agents, because ServiceManager.Delete
        // removes only the service registration.
        StopAll(log);

        log.Write(ServiceManager.Delete()
            ? "Service removed."
            : "Service was not installed.");
        return 0;
    }

    private static int StopAll(SetupLog log)
    {
        // Stop returns false whenever the service cannot be opened, and that case is reported as
        // not installed.
        log.Write(ServiceManager.Stop(Wait) ? "Service stopped." : "Service is not installed.");

        // In case the service is gone already: end agents per session.
        var ended = new AgentLauncher(NullLogger<AgentLauncher>.Instance).StopAll();
        if (ended > 0)
        {
            log.Write(ended.ToString(CultureInfo.InvariantCulture) + " agents ended.");
        }
        return 0;
    }

    private static int StartService(SetupLog log)
    {
        ServiceManager.Start(Wait);
        log.Write("Service started.");
        return 0;
    }

    /// <summary>
    /// Imports a preset file.
    /// Prints the id of the imported preset on standard output.
    /// </summary>
    private static int Import(AppPaths paths, SetupLog log, string file, bool activate)
    {
        var preset = PresetJson.Deserialize(File.ReadAllText(file));
        var reply = new PresetStore(paths, NullLogger<PresetStore>.Instance).Import(preset, activate, "setup");
        log.Write($"Preset imported as '{reply.Id}'{(activate ? " and activated" : string.Empty)}: {file}");
        Console.WriteLine(reply.Id);
        return 0;
    }

    private static int Activate(AppPaths paths, SetupLog log, string id)
    {
        // The id is trimmed and lowercased before the lookup, so ' Dark ' finds 'dark'; the log
        // line still shows the id as it was typed.
        new PresetStore(paths, NullLogger<PresetStore>.Instance).Activate(id.Trim().ToLowerInvariant(), "setup");
        log.Write("Preset '" + id + "' activated.");
        return 0;
    }

    private static int Usage(SetupLog log)
    {
        log.Write(
            "Usage: DeskInfoService.exe --install | --uninstall | --stop | --start | " +
            "--import <file> [--activate] | --activate <id>");
        return 3;
    }

    private static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Log of the setup into <c>logs</c>.</summary>
    private sealed class SetupLog : IDisposable
    {
        /// <summary>
        /// Null when the log directory or file could not be opened; lines then go to the console
        /// only.
        /// </summary>
        private readonly StreamWriter? _file;

        public SetupLog(AppPaths paths)
        {
            try
            {
                Directory.CreateDirectory(paths.LogsDir);
                var name = "setup-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
                // Appends to one file per local day, and AutoFlush writes each line to disk at
                // once, so a failure partway through an action still leaves the lines logged
                // before it.
                _file = new StreamWriter(Path.Combine(paths.LogsDir, name), append: true) { AutoFlush = true };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _file = null;
            }
        }

        public void Write(string line)
        {
            var stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
            Console.WriteLine(stamped);
            _file?.WriteLine(stamped);
        }

        public void Dispose() => _file?.Dispose();
    }
}
