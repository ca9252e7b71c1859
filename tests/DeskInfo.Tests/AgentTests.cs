/*
 * Runs the agent launcher in-process, and the service executable under mono, against a scratch
 * DataRoot. The tests check that each session keeps one agent and that the agent redraws its
 * overlay PNG when the active preset changes. Dispose stops every agent a new launcher finds and
 * deletes the data root, even after a failed assertion.
 */
using System.Diagnostics;
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskInfo.Tests;

/// <summary>
/// The agent beside the test's copy of the service. Agents are found by their image path, which
/// the setup tests' --stop shares, so these run in the same collection.
/// </summary>
[Collection("Environment")]
public sealed class AgentTests : IDisposable
{
    private readonly DataRoot _data = new();

    public void Dispose()
    {
        new AgentLauncher(NullLogger<AgentLauncher>.Instance).StopAll();
        _data.Dispose();
    }

    [Fact]
    public void LauncherKeepsOneAgentPerSession()
    {
        var launcher = new AgentLauncher(NullLogger<AgentLauncher>.Instance);
        // The agent is expected beside the test binaries.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, AgentLauncher.AgentExeName), launcher.AgentPath);

        launcher.EnsureAgents();
        // The second call comes after the first agent has had time to start, and must not add
        // another one.
        Thread.Sleep(1500);
        launcher.EnsureAgents();

        Assert.Equal(1, launcher.RunningCount);
        Assert.Equal(1, launcher.StopAll());
        // A fresh launcher finds nothing, which shows StopAll ended the process itself.
        Assert.Equal(0, new AgentLauncher(NullLogger<AgentLauncher>.Instance).StopAll());
    }

    [Fact]
    public void ServiceStartsTheAgentThatDrawsTheActivePreset()
    {
        var png = Path.Combine(_data.Root, "overlay.png");
        var environment = new Dictionary<string, string>
        {
            ["DESKINFO_DATAROOT"] = _data.Paths.Root,
            ["DESKINFO_OVERLAY_PNG"] = png,
            // Their own pipe folder and profile, apart from any service running on this machine.
            ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_data.Root, "tmp")).FullName,
            ["HOME"] = _data.Root,
            ["DESKINFO_SCM_DIR"] = _data.Root,
        };
        using var service = Service(environment);
        try
        {
            // Any picture larger than 1×1 counts as the agent's first drawing of the built-in
            // preset.
            var first = WaitForPicture(png, _ => true);
            Assert.True(first.Width > 1 && first.Height > 1);
            // The agent log sits under HOME, which the environment points at the data root.
            var log = File.ReadAllText(Path.Combine(_data.Root, ".local", "share", "DeskInfo", "agent.log"));
            Assert.Contains("Preset 'syvaza' loaded", log);
            Assert.Contains("Overlay attached: Fallback.", log);

            var file = Path.Combine(_data.Root, "small.deskinfo.json");
            // A preset with a single field should draw a shorter picture than the fallback preset.
            File.WriteAllText(file, PresetJson.Serialize(new Preset { Name = "Small", Fields = [FieldCatalog.Create(FieldKind.SessionId)] }));
            using (var import = Service(environment, "--import", file, "--activate"))
            {
                import.WaitForExit();
                Assert.Equal(0, import.ExitCode);
            }
            // Waits until the size differs from the first picture, meaning the agent redrew for
            // the newly activated preset.
            var second = WaitForPicture(png, size => size != first);
            Assert.True(second.Height < first.Height);
        }
        finally
        {
            // Killed in finally so a failing assertion leaves no service running; --stop then ends
            // the agents and reports their count.
            service.Kill();
            service.WaitForExit();
        }

        using var stop = Service(environment, "--stop");
        Assert.Contains("1 agents ended.", stop.StandardOutput.ReadToEnd());
    }

    private static Process Service(Dictionary<string, string> environment, params string[] args)
    {
        // Builds a command line of the form mono "DeskInfoService.exe" "arg" ..., quoting each
        // part. Output is redirected only for runs with arguments, whose output the test reads.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { "DeskInfoService.exe" }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = args.Length > 0,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(start)!;
    }

    /// <summary>The size of the overlay PNG once it exists and satisfies <paramref name="wanted"/>.</summary>
    private static Size WaitForPicture(string png, Func<Size, bool> wanted)
    {
        // Polls every 250 ms for up to 40 s; the bytes are read first, so the file is closed while
        // the image is decoded.
        for (var deadline = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < deadline; Thread.Sleep(250))
        {
            if (!File.Exists(png)) continue;
            using var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(png)));
            if (wanted(image.Size)) return image.Size;
        }
        throw new TimeoutException("No overlay picture from the agent.");
    }
}
