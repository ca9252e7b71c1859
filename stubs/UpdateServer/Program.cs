namespace DeskInfo.UpdateServer;

/// <summary>Stand-in update server: <c>UpdateServer PORT RELEASES_FOLDER</c>, bound to 127.0.0.1 until Ctrl+C.</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("Usage: UpdateServer <port> <releases folder>");
            return 2;
        }
        using var server = new ReleaseServer(args[1], port);
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} on {server.BaseUri}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
