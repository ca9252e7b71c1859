using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using DeskInfo.Updater;
using NSec.Cryptography;

namespace DeskInfo.UpdateServer;

/// <summary>
/// Stand-in for the update server that UpdateClient talks to: serves, from a releases folder
/// (<c>PRODUCT/CHANNEL/VERSION/</c> holding one artifact file and an optional notes.txt), the
/// newest release's manifest signed with Ed25519, the signing keys, and the artifacts. The key
/// pair lives in <c>signing.key</c> (raw private key) in that folder and is made on first start, its
/// public key in <c>signing.pub</c> (base64); a <c>signing.revoked</c> file beside it marks the key
/// revoked.
/// </summary>
public sealed class ReleaseServer : IDisposable
{
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _releases;
    private readonly Key _key;
    private readonly string _kid;
    private readonly HttpListener _listener = new();

    public ReleaseServer(string releases, int port)
    {
        _releases = Path.GetFullPath(releases);
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        var keyFile = Path.Combine(_releases, "signing.key");
        if (!File.Exists(keyFile))
        {
            using var made = Key.Create(Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
            File.WriteAllBytes(keyFile, made.Export(KeyBlobFormat.RawPrivateKey));
        }
        _key = Key.Import(Ed25519, File.ReadAllBytes(keyFile), KeyBlobFormat.RawPrivateKey);
        // The public key, base64, for clients to trust.
        File.WriteAllText(Path.Combine(_releases, "signing.pub"), Convert.ToBase64String(PublicKey));
        _kid = Convert.ToHexStringLower(SHA256.HashData(PublicKey))[..16];
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseUri { get; }

    public byte[] PublicKey => _key.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            using var response = context.Response;
            var (status, body, type) = Answer(context.Request);
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} -> {status}");
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    private (int Status, byte[] Body, string Type) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        var notFound = (404, "{\"error\":\"not found\"}"u8.ToArray(), "application/json");
        if (path == "/api/v1/manifest")
        {
            var manifest = Newest(request.QueryString["product"] ?? "", request.QueryString["channel"] ?? "");
            return manifest is null ? notFound : (200, JsonSerializer.SerializeToUtf8Bytes(manifest, Json), "application/json");
        }
        if (path == "/api/v1/keys")
        {
            var revoked = File.Exists(Path.Combine(_releases, "signing.revoked"));
            var created = File.GetCreationTimeUtc(Path.Combine(_releases, "signing.key")).ToString("O", CultureInfo.InvariantCulture);
            var keys = new[]
            {
                new Dictionary<string, object>
                {
                    ["kid"] = _kid, ["pub_b64"] = Convert.ToBase64String(PublicKey), ["is_active"] = !revoked,
                    ["is_revoked"] = revoked, ["created_at"] = created, ["rotated_at"] = "",
                },
            };
            return (200, JsonSerializer.SerializeToUtf8Bytes(new { keys }), "application/json");
        }
        if (path == "/api/v1/keys/" + _kid)
        {
            return (200, PublicKey, "application/octet-stream");
        }
        if (path.StartsWith("/artifacts/", StringComparison.Ordinal))
        {
            var file = Path.GetFullPath(Path.Combine(_releases, Uri.UnescapeDataString(path["/artifacts/".Length..])));
            return file.StartsWith(_releases + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
                ? (200, File.ReadAllBytes(file), "application/octet-stream")
                : notFound;
        }
        return notFound;
    }

    /// <summary>The manifest of the highest version with an artifact, signed; null when there is none.</summary>
    private Dictionary<string, object>? Newest(string product, string channel)
    {
        var folder = Path.Combine(_releases, product, channel);
        if (product.Length == 0 || channel.Length == 0 || product.Contains("..") || channel.Contains("..") || !Directory.Exists(folder))
        {
            return null;
        }
        var release = Directory.GetDirectories(folder)
            .Select(dir => (Dir: dir, Artifact: Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f) != "notes.txt")))
            .Where(r => r.Artifact is not null)
            .OrderByDescending(r => Path.GetFileName(r.Dir), Comparer<string>.Create(UpdateClient.CompareVersions))
            .FirstOrDefault();
        if (release.Artifact is null)
        {
            return null;
        }

        var bytes = File.ReadAllBytes(release.Artifact);
        var notesFile = Path.Combine(release.Dir, "notes.txt");
        var manifest = new Dictionary<string, object>
        {
            ["product_id"] = product, ["channel"] = channel, ["version"] = Path.GetFileName(release.Dir),
            ["artifact_url"] = new Uri(BaseUri, "artifacts/" + string.Join('/', Path.GetRelativePath(_releases, release.Artifact)
                .Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))).ToString(),
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["size_bytes"] = bytes.Length,
            ["published_at"] = File.GetLastWriteTimeUtc(release.Artifact).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["notes"] = File.Exists(notesFile) ? File.ReadAllText(notesFile).Trim() : "",
        };
        // The signed body is these eight fields as compact JSON in this order, escaped only where JSON must be.
        var sig = Ed25519.Sign(_key, JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
        manifest["kid"] = _kid;
        manifest["sig"] = Convert.ToBase64String(sig);
        return manifest;
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}
