/*
 * Tests UpdateClient against a ReleaseServer that serves a temp releases folder laid out as
 * deskinfo/stable/<version>/DeskInfo-<version>.msi on a free loopback port. Each client gets an
 * HttpClient whose Rewrite handler may alter the manifest response, and a trusted key list that
 * defaults to the server's public key. The tests cover which release is offered, downloading,
 * signature and key checks, size and hash checks, and semantic version ordering. Dispose stops the
 * server and deletes the whole folder, staging included.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DeskInfo.Updater;
using DeskInfo.UpdateServer;

namespace DeskInfo.Updates.Tests;

/// <summary>UpdateClient against the update server stand-in on a scratch releases folder.</summary>
public sealed class UpdateClientTests : IDisposable
{
    private readonly string _releases = Directory.CreateTempSubdirectory("deskinfo-releases-").FullName;
    private readonly string _staging;
    private readonly ReleaseServer _server;
    /// <summary>
    /// Equal to the 0.3.0 installer's content, so the downloaded bytes can be compared.
    /// </summary>
    private readonly byte[] _artifact = Encoding.UTF8.GetBytes("the 0.3.0 installer");

    public UpdateClientTests()
    {
        // Staging lies inside the releases folder, so Dispose removes it too.
        _staging = Path.Combine(_releases, "staging");
        Release("0.2.0", "old installer");
        // The pre-release ranks below 0.3.0, so 0.3.0 stays the release offered.
        Release("0.3.0-rc.1", "candidate");
        Release("0.3.0", "the 0.3.0 installer");
        // An ampersand, a percent sign and non-ASCII letters check that the notes arrive
        // unchanged.
        File.WriteAllText(Path.Combine(_releases, "deskinfo", "stable", "0.3.0", "notes.txt"), "Schneller & genauer: +20 % für die Übersicht");
        _server = new ReleaseServer(_releases, FreePort());
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_releases, true);
    }

    private void Release(string version, string content)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_releases, "deskinfo", "stable", version)).FullName;
        File.WriteAllText(Path.Combine(dir, $"DeskInfo-{version}.msi"), content);
    }

    /// <summary>
    /// Port 0 lets the system choose a free port, which is read and released for the server to
    /// take.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The default rewrite returns the manifest untouched; trustedKey replaces the one trusted key.
    /// </summary>
    private UpdateClient Client(Func<string, string>? manifest = null, byte[]? trustedKey = null) =>
        new(new HttpClient(new Rewrite(manifest ?? (m => m))), _server.BaseUri, [trustedKey ?? _server.PublicKey]);

    [Fact]
    public async Task NewerSignedReleaseIsOfferedAndDownloaded()
    {
        var check = await Client().CheckForUpdateAsync("deskinfo", "stable", "0.2.0");

        Assert.True(check.UpdateAvailable);
        Assert.Equal("0.3.0", check.RemoteManifest.Version);
        Assert.Equal("Schneller & genauer: +20 % für die Übersicht", check.RemoteManifest.Notes);
        var download = await Client().DownloadUpdateAsync(check.RemoteManifest, _staging);
        Assert.Equal(_artifact, File.ReadAllBytes(download.FilePath));
        // The "v" prefix and build metadata are ignored, so this equals 0.3.0 and no update is
        // offered.
        Assert.False((await Client().CheckForUpdateAsync("deskinfo", "stable", "v0.3.0+build.7")).UpdateAvailable);
        // No beta channel exists, which is a protocol error.
        await Assert.ThrowsAsync<UpdaterProtocolException>(() => Client().CheckForUpdateAsync("deskinfo", "beta", "0.2.0"));
    }

    [Fact]
    public async Task TamperedManifestFailsItsSignature()
    {
        // Changing the version in the signed manifest text breaks its signature.
        var client = Client(m => m.Replace("\"0.3.0\"", "\"9.9.9\""));

        await Assert.ThrowsAsync<SignatureException>(() => client.CheckForUpdateAsync("deskinfo", "stable", "0.2.0"));
    }

    [Fact]
    public async Task RevokedUnknownOrUntrustedKeyIsRefused()
    {
        // A trusted list without the server's key refuses the manifest.
        var untrusted = Client(trustedKey: new byte[32]);
        Assert.Contains("not a trusted", (await Assert.ThrowsAsync<SignatureException>(() => untrusted.CheckForUpdateAsync("deskinfo", "stable", "0.2.0"))).Message);

        // The key id in the manifest is swapped for one the server does not know, giving "not
        // found".
        var unknown = Client(m => System.Text.RegularExpressions.Regex.Replace(m, "\"kid\":\"[0-9a-f]+\"", "\"kid\":\"0000\""));
        Assert.Contains("not found", (await Assert.ThrowsAsync<UpdaterProtocolException>(() => unknown.CheckForUpdateAsync("deskinfo", "stable", "0.2.0"))).Message);

        // An empty signing.revoked file in the releases folder makes the server's key inactive.
        File.WriteAllText(Path.Combine(_releases, "signing.revoked"), "");
        Assert.Contains("not active", (await Assert.ThrowsAsync<UpdaterProtocolException>(() => Client().CheckForUpdateAsync("deskinfo", "stable", "0.2.0"))).Message);
    }

    [Fact]
    public async Task WrongSizeOrHashLeavesNoFinalFile()
    {
        var manifest = (await Client().CheckForUpdateAsync("deskinfo", "stable", "0.2.0")).RemoteManifest;
        var final = Path.Combine(_staging, "DeskInfo-0.3.0.msi");

        // A size off by one or a wrong hash each throw IntegrityException, and no file under the
        // final name is left.
        await Assert.ThrowsAsync<IntegrityException>(() => Client().DownloadUpdateAsync(manifest with { SizeBytes = manifest.SizeBytes + 1 }, _staging));
        Assert.False(File.Exists(final));
        await Assert.ThrowsAsync<IntegrityException>(() => Client().DownloadUpdateAsync(manifest with { Sha256 = new string('0', 64) }, _staging));
        Assert.False(File.Exists(final));
    }

    /// <summary>
    /// Pre-releases rank below releases, alphabetic identifiers compare as text, numeric ones as
    /// numbers (rc.2 before rc.10, 1.10 above 1.9), a missing patch counts as 0, and prefix and
    /// build metadata are ignored.
    /// </summary>
    [Theory]
    [InlineData("1.2.3-beta", "1.2.3", -1)]
    [InlineData("1.2.3-alpha", "1.2.3-beta", -1)]
    [InlineData("1.2.3-rc.2", "1.2.3-rc.10", -1)]
    [InlineData("v1.2.3", "1.2.3+build-5", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    public void VersionsCompareBySemVer(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(UpdateClient.CompareVersions(a, b)));

    /// <summary>Lets a test change the manifest on its way to the client.</summary>
    private sealed class Rewrite(Func<string, string> manifest) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only a successful manifest response is rewritten; every other request, downloads
        /// included, passes through as it came.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (request.RequestUri!.AbsolutePath == "/api/v1/manifest" && response.IsSuccessStatusCode)
            {
                response.Content = new StringContent(manifest(await response.Content.ReadAsStringAsync(ct)));
            }
            return response;
        }
    }
}
