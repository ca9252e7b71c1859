/*
 * Two test classes drive the service from outside. ServiceTests starts a PipeServer on a unique
 * pipe name over a scratch store, in the background until Dispose cancels its token, and asks it
 * through a PipeClient: snapshots, the full preset lifecycle, and errors that tell an answered
 * request from an unreachable server. CommandLineTests points DESKINFO_DATAROOT and
 * DESKINFO_SCM_DIR at a scratch folder, then runs CommandLine.Run with Console.Out captured,
 * checking exit codes, printed text and the setup log. Changes to the environment are
 * process-wide, hence the shared "Environment" collection.
 */
using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Sampling;
using DeskInfo.Service;
using DeskInfo.Service.Setup;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskInfo.Tests;

/// <summary>The service's pipe server on a scratch data root, asked through PipeClient.</summary>
public sealed class ServiceTests : IDisposable
{
    private readonly DataRoot _data = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly PipeServer _server;
    private readonly PipeClient _client;

    public ServiceTests()
    {
        // A fresh name per test keeps parallel tests from reaching each other's server.
        var name = "DeskInfoTest-" + Guid.NewGuid().ToString("N");
        _server = new PipeServer(name, _data.NewStore(), NullLogger<PipeServer>.Instance);
        // RunAsync is not awaited; it runs until Dispose cancels _stop.
        _ = _server.RunAsync(_stop.Token);
        _client = new PipeClient(name, requireServiceSession: false);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _data.Dispose();
    }

    [Fact]
    public async Task SnapshotCarriesThisMachine()
    {
        using var sampler = new SystemSampler(NullLogger<SystemSampler>.Instance);
        // The server hands out whatever Latest holds; two samples 300 ms apart are taken and the
        // later one is published.
        _server.Latest = sampler.Sample();
        Thread.Sleep(300);
        _server.Latest = sampler.Sample();

        var reply = await _client.GetSnapshotAsync();

        Assert.Equal(Environment.MachineName, reply.Snapshot.HostName);
        Assert.True(reply.Snapshot.RamTotalBytes > 0 && reply.Snapshot.RamUsedBytes > 0);
        // CPU must come back as a percentage from 0 to 100.
        Assert.InRange(reply.Snapshot.CpuPercent, 0, 100);
        Assert.True(reply.Snapshot.UptimeSeconds > 0);
    }

    [Fact]
    public async Task PresetsAreManagedThroughThePipe()
    {
        // A fresh store holds only the built-in preset, and it is active.
        Assert.Equal("syvaza", (await _client.GetActivePresetAsync()).Id);
        var list = await _client.ListPresetsAsync();
        Assert.Equal("syvaza", list.ActiveId);
        Assert.True(Assert.Single(list.Presets).BuiltIn);

        var saved = await _client.SavePresetAsync(new Preset { Name = "Lab" });
        // Import meets the same id clash as in the store, so the copy becomes "lab-2".
        var imported = await _client.ImportPresetAsync(new Preset { Id = "lab", Name = "Lab copy" });
        Assert.Equal(("lab", "lab-2"), (saved.Id, imported.Id));
        Assert.Equal("Lab copy", (await _client.GetPresetAsync("lab-2")).Preset.Name);

        var revision = (await _client.ListPresetsAsync()).ConfigRevision;
        var activated = await _client.ActivatePresetAsync("lab-2");
        Assert.Equal("lab-2", activated.List.ActiveId);
        // Activating raises ConfigRevision, which lets clients see that the configuration changed.
        Assert.True(activated.List.ConfigRevision > revision);
        Assert.Equal("lab-2", (await _client.GetActivePresetAsync()).Id);

        var deleted = await _client.DeletePresetAsync("lab-2");
        // Deleting the active preset answers with the fallback "syvaza".
        Assert.Equal("syvaza", deleted.Id);
        Assert.DoesNotContain(deleted.List.Presets, p => p.Id == "lab-2");

        var changed = (await _client.GetPresetAsync("syvaza")).Preset;
        changed.Name = "Changed";
        await _client.SavePresetAsync(changed);
        Assert.True((await _client.GetPresetAsync("syvaza")).Modified);
        var reset = await _client.ResetPresetAsync("syvaza");
        Assert.False(reset.Presets.Single(p => p.Id == "syvaza").Modified);
    }

    [Fact]
    public async Task ErrorsSayWhetherTheServiceWasReached()
    {
        var unknown = await Assert.ThrowsAsync<PipeException>(() => _client.GetPresetAsync("nope"));
        // Unreachable is false because the server answered, with the store's own message.
        Assert.Equal(("There is no preset 'nope'.", false), (unknown.Message, unknown.Unreachable));

        var invalid = await Assert.ThrowsAsync<PipeException>(() => _client.SavePresetAsync(new Preset { Name = "" }));
        // The validator's message crosses the pipe unchanged.
        Assert.Equal("The name is empty.", invalid.Message);

        // Nothing listens on this fresh name; the 200 ms ConnectTimeout keeps the test short, and
        // the error must say Unreachable.
        var none = new PipeClient("DeskInfoTest-none-" + Guid.NewGuid().ToString("N"), false) { ConnectTimeout = TimeSpan.FromMilliseconds(200) };
        Assert.True((await Assert.ThrowsAsync<PipeException>(() => none.PingAsync())).Unreachable);
    }
}

/// <summary>The setup command line; it reads DESKINFO_DATAROOT, so these run one at a time.</summary>
[Collection("Environment")]
public sealed class CommandLineTests : IDisposable
{
    private readonly DataRoot _data = new();

    public CommandLineTests()
    {
        // CommandLine.Run reads these variables, so its data and service state land in the scratch
        // folder.
        Environment.SetEnvironmentVariable("DESKINFO_DATAROOT", _data.Paths.Root);
        // A test below expects no services.table file to appear in this folder.
        Environment.SetEnvironmentVariable("DESKINFO_SCM_DIR", Directory.CreateDirectory(Path.Combine(_data.Root, "scm")).FullName);
    }

    public void Dispose()
    {
        // Clearing the variables keeps later tests in the process off the deleted folder.
        Environment.SetEnvironmentVariable("DESKINFO_DATAROOT", null);
        Environment.SetEnvironmentVariable("DESKINFO_SCM_DIR", null);
        _data.Dispose();
    }

    /// <summary>
    /// Output is captured by swapping Console.Out; the finally restores it even if Run throws.
    /// </summary>
    private static (int Exit, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            return (CommandLine.Run(args), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void ImportActivatesAndArgumentErrorsExit()
    {
        var file = Path.Combine(_data.Root, "lab.deskinfo.json");
        File.WriteAllText(file, PresetJson.Serialize(new Preset { Name = "Lab Room" }));

        // Options match in any case, as "--ACTIVATE" shows.
        var (exit, output) = Run("--import", file, "--ACTIVATE");

        Assert.Equal(0, exit);
        // Carriage returns are removed so the check holds with either line ending; the new id
        // starts a line.
        Assert.Contains("\nlab-room", output.Replace("\r", ""));
        Assert.Equal("lab-room", _data.NewStore().ActiveId);
        // Exit codes: 0 success, 1 a failed action such as an unknown preset, 3 bad arguments such
        // as a missing value or an unknown option.
        Assert.Equal(1, Run("--activate", "nope").Exit);
        Assert.Equal(3, Run("--import").Exit);
        Assert.Equal(3, Run("--bogus").Exit);
    }

    [Fact]
    public void ServiceIsInstalledStartedStoppedAndRemoved()
    {
        // Asserts exit code 0 and returns the printed text.
        string Line(params string[] args)
        {
            var (exit, output) = Run(args);
            Assert.Equal(0, exit);
            return output;
        }

        Assert.Contains("Service created: ", Line("--install"));
        // A second install updates the service, and two starts in a row both report success.
        Assert.Contains("Service updated: ", Line("--install"));
        Assert.Contains("Service stopped.", Line("--stop"));
        Assert.Contains("Service started.", Line("--start"));
        Assert.Contains("Service started.", Line("--start"));
        var removed = Line("--uninstall");
        Assert.Contains("Service stopped.", removed);
        Assert.Contains("Service removed.", removed);
        // A second uninstall, and a stop with nothing installed, still exit 0; only start fails
        // with 1.
        Assert.Contains("Service was not installed.", Line("--uninstall"));
        Assert.Contains("Service is not installed.", Line("--stop"));
        Assert.Equal(1, Run("--start").Exit);
        // Setup writes a log file per day into LogsDir, named by the date.
        var log = File.ReadAllText(Path.Combine(_data.Paths.LogsDir, $"setup-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("Service removed.", log);
    }

    [Fact]
    public void AdminCheckRefusesAnotherUser()
    {
        var runuser = "/usr/sbin/runuser";
        // Runs only as root with runuser present; otherwise it returns early and passes.
        if (Environment.UserName != "root" || !File.Exists(runuser))
        {
            return; // Needs root to run the setup as an unprivileged user.
        }

        // That user may not enter the checkout's folders: the service runs from a copy in the data root.
        var bin = Directory.CreateDirectory(Path.Combine(_data.Root, "bin")).FullName;
        // Every file of the build output is copied, so the service and its libraries run from a
        // folder that user can read.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        }

        var exe = Path.Combine(bin, "DeskInfoService.exe");
        // The child inherits this process's environment, so it uses the scratch data root and
        // service folder.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runuser, $"-u nobody -- mono \"{exe}\" --install")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // Exit code 2 and the admin message, with no service table written.
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("Admin rights are required.", output);
        Assert.False(File.Exists(Path.Combine(_data.Root, "scm", "services.table")));
    }
}
