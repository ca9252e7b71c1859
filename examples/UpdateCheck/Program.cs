// Example: the update check as the editor would run it.
// UpdateCheck <server> <installed version> <staging folder> [product] [channel]
using DeskInfo.Updater;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: UpdateCheck <server> <installed version> <staging folder> [product] [channel]");
    return 2;
}

using var http = new HttpClient();
var client = new UpdateClient(http, new Uri(args[0]));
var check = await client.CheckForUpdateAsync(args.ElementAtOrDefault(3) ?? "deskinfo", args.ElementAtOrDefault(4) ?? "stable", args[1]);
if (!check.UpdateAvailable)
{
    Console.WriteLine($"No update: installed {check.InstalledVersion}, newest {check.RemoteManifest.Version}.");
    return 0;
}

Console.WriteLine($"Update offered: {check.RemoteManifest.Version} ({check.RemoteManifest.SizeBytes} bytes) {check.RemoteManifest.Notes}");
var download = await client.DownloadUpdateAsync(check.RemoteManifest, args[2]);
Console.WriteLine($"Downloaded: {download.FilePath}");
Console.WriteLine($"SHA-256: {download.Manifest.Sha256}");
return 0;
