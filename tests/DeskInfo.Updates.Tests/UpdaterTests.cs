using System.Reflection;

namespace DeskInfo.Updates.Tests;

/// <summary>Updater.exe's options and exit codes; the installer is the msiexec stand-in in stubs/installer.</summary>
public class UpdaterTests
{
    private static readonly Type Options = typeof(Program).GetNestedType("Options", BindingFlags.NonPublic)!;

    private static object Parse(params string[] args)
    {
        try
        {
            return Options.GetMethod("Parse")!.Invoke(null, [args])!;
        }
        catch (TargetInvocationException ex)
        {
            // Invoke wraps whatever Parse throws; the inner exception is rethrown so the asserts
            // read Parse's own message.
            throw ex.InnerException!;
        }
    }

    private static T Get<T>(object options, string name) => (T)Options.GetProperty(name)!.GetValue(options)!;

    [Fact]
    public void OptionsAreCheckedAndClamped()
    {
        Assert.Contains("Missing --msi or --setup", Assert.ThrowsAny<Exception>(() => Parse("--silent")).Message);
        Assert.Contains("not both", Assert.ThrowsAny<Exception>(() => Parse("--msi", "a", "--setup", "b")).Message);
        Assert.Contains("Missing --app", Assert.ThrowsAny<Exception>(() => Parse("--msi", "a", "--restart")).Message);
        Assert.Contains("Missing value for --log", Assert.ThrowsAny<Exception>(() => Parse("--msi", "a", "--log")).Message);

        // Waiting is clamped to at least 1 second and stopping to at most 600; a value that is no
        // number falls back to 30.
        var clamped = Parse("--msi", "a", "--wait-seconds", "0", "--stop-seconds", "9999");
        Assert.Equal((1, 600), (Get<int>(clamped, "WaitSeconds"), Get<int>(clamped, "StopSeconds")));
        Assert.Equal(30, Get<int>(Parse("--msi", "a", "--wait-seconds", "x"), "WaitSeconds"));
    }

    [Fact]
    public void TargetDirComesFromTheAppFolderUnlessGiven()
    {
        string Args(params string[] args) =>
            (string)typeof(Program).GetMethod("BuildMsiExecArgs", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Parse(args)])!;

        // With no --silent, --log or --app only the install and no-restart switches remain.
        Assert.Equal("/i x.msi /norestart", Args("--msi", "x.msi"));
        // The folder of --app ends in a backslash and is quoted where it holds a space.
        Assert.Equal("/i x.msi /qn /norestart TARGETDIR=\"/opt/App Dir\\\"", Args("--msi", "x.msi", "--silent", "--app", "/opt/App Dir/App.exe"));
        // --target-dir wins over the folder of --app, gains a trailing backslash, and needs no
        // quotes without a space.
        Assert.Equal("/i x.msi /norestart /l*v m.log TARGETDIR=D:\\Dir\\", Args("--msi", "x.msi", "--log", "m.log", "--app", "/opt/A/A.exe", "--target-dir", "D:\\Dir"));
    }

    [Fact]
    public void MainRunsTheInstallerAndExitsWithItsCodes()
    {
        var msi = Path.GetTempFileName();
        var installer = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(installer, "DeskInfo.slnx"))) installer = Path.GetDirectoryName(installer)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(installer, "stubs", "installer") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        try
        {
            Assert.Equal(10, Program.Main(["--restart", "--msi", msi]));
            Assert.Equal(30, Program.Main(["--msi", msi + ".missing"]));
            Assert.Equal(0, Program.Main(["--msi", msi, "--silent", "--log", "x.log"]));
        }
        finally
        {
            File.Delete(msi);
        }
    }
}
