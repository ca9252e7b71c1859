// Example: the update check as the editor would run it.
// UpdateCheck <server> <signing key> <installed version> <staging folder> [product] [channel]
// The signing key (base64) is the one public key trusted to sign manifests.
using DeskInfo.Updater;

if (args.Length < 4)
{
    Console.Error.WriteLine("Usage: UpdateCheck <server> <signing key> <installed version> <staging folder> [product] [channel]");
    return 2;
}

using var http = new HttpClient();
var client = new UpdateClient(http, new Uri(args[0]), [Convert.FromBase64String(args[1])]);
var check = await client.CheckForUpdateAsync(args.ElementAtOrDefault(4) ?? "deskinfo", args.ElementAtOrDefault(5) ?? "stable", args[2]);
if (!check.UpdateAvailable)
{
    Console.WriteLine($"No update: installed {check.InstalledVersion}, newest {check.RemoteManifest.Version}.");
    return 0;
}

Console.WriteLine($"Update offered: {check.RemoteManifest.Version} ({check.RemoteManifest.SizeBytes} bytes) {check.RemoteManifest.Notes}");
var download = await client.DownloadUpdateAsync(check.RemoteManifest, args[3]);
Console.WriteLine($"Downloaded: {download.FilePath}");
Console.WriteLine($"SHA-256: {download.Manifest.Sha256}");
return 0;
