/*
 * Checks a release server for a newer build of a product and stages it in a local folder with
 * integrity checks. CheckForUpdateAsync fetches and parses the manifest, verifies its Ed25519
 * signature when one is present or required, and compares semantic versions. DownloadUpdateAsync
 * streams the artifact to a .partial file, checks its size and SHA-256 and renames it into place.
 * Signature verification can check the key's status in the server's key list, fetches the raw
 * public key through a per-instance cache guarded by a lock, and accepts it only if it equals a
 * key supplied at construction. The signed bytes are rebuilt locally from the parsed fields, so
 * field order and escaping must stay in step with the signer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;

namespace DeskInfo.Updater;

/// <summary>
/// Fetches a product's release manifest, verifies its Ed25519 signature against the trusted keys the
/// client was built with (looked up by kid on the same server), compares versions and stages the
/// artifact. The key cache is shared across calls and guarded by _cacheLock.
/// </summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    // Raw 32-byte Ed25519 public keys that may sign manifests; a key the server names must be one.
    private readonly List<byte[]> _trustedKeys;

    // Cache of fetched public keys by kid (32-byte raw Ed25519 public key).
    private readonly Dictionary<string, CachedKey> _keyCache = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();

    public UpdateClient(HttpClient http, Uri baseUri, IEnumerable<byte[]> trustedKeys)
    {
        // All three dependencies are required. The trusted keys are copied into a new list, so
        // later changes to the caller's collection do not change which keys are accepted.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        _trustedKeys = new List<byte[]>(trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys)));
        // An absolute base is needed because every endpoint URI is built from it with the Uri(Uri,
        // string) constructor.
        if (!_baseUri.IsAbsoluteUri)
            throw new ArgumentException("baseUri must be absolute", nameof(baseUri));
    }

    /// <summary>
    /// Options passed with each call. A KeyCacheTtl of zero, the default, is read as 15 minutes by
    /// GetPublicKey32Async. DownloadBufferSize sets both the file stream buffer and the copy buffer
    /// during a download.
    /// </summary>
    public sealed record ClientOptions(
        bool StrictKeyStatusCheck = true,
        bool RequireSignature = true,
        TimeSpan KeyCacheTtl = default,
        int DownloadBufferSize = 128 * 1024
    );

    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        string productId,
        string channel,
        string installedVersion,
        ClientOptions? options = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(productId)) throw new ArgumentException("productId required", nameof(productId));
        if (string.IsNullOrWhiteSpace(channel)) throw new ArgumentException("channel required", nameof(channel));
        // A blank installed version is treated as 0.0.0, so any published release with a higher
        // version reports an update.
        if (string.IsNullOrWhiteSpace(installedVersion)) installedVersion = "0.0.0";

        // Null options fall back to strict key-status checking with a required signature.
        options ??= new ClientOptions(StrictKeyStatusCheck: true, RequireSignature: true);

        var manifest = await GetManifestAsync(productId, channel, ct).ConfigureAwait(false);

        if (options.RequireSignature)
        {
            // With RequireSignature set, a manifest lacking either kid or sig is rejected before
            // any key lookup.
            if (string.IsNullOrWhiteSpace(manifest.Kid) || string.IsNullOrWhiteSpace(manifest.Sig))
                throw new UpdaterProtocolException("Manifest is missing kid/sig but signature is required.");
        }

        // Verification runs whenever both kid and sig are present, even when signatures are not
        // required. A failed check throws instead of returning a result.
        if (!string.IsNullOrWhiteSpace(manifest.Kid) && !string.IsNullOrWhiteSpace(manifest.Sig))
        {
            await VerifyManifestSignatureAsync(manifest, options, ct).ConfigureAwait(false);
        }

        // CompareVersions is negative when the installed version ranks below the remote one. For
        // example, installed 1.2.3 against remote 1.3.0-beta differs at the minor part (2 < 3),
        // gives -1 and reports an update.
        var available = CompareVersions(installedVersion, manifest.Version) < 0;

        return new UpdateCheckResult(
            UpdateAvailable: available,
            InstalledVersion: installedVersion,
            RemoteManifest: manifest);
    }

    public async Task<DownloadResult> DownloadUpdateAsync(
        Manifest manifest,
        string stagingDirectory,
        ClientOptions? options = null,
        CancellationToken ct = default)
    {
        options ??= new ClientOptions(StrictKeyStatusCheck: true, RequireSignature: true);

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(stagingDirectory);

        var uri = new Uri(manifest.ArtifactUrl, UriKind.Absolute);
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = $"{manifest.ProductId}-{manifest.Version}.bin";

        var finalPath = Path.Combine(stagingDirectory, fileName);
        // The body is written under a separate .partial name, so the final name is written only by
        // the rename after both integrity checks pass.
        var partialPath = finalPath + ".partial";

        // A leftover partial file from an earlier attempt is removed, so every download starts
        // from zero rather than resuming.
        if (File.Exists(partialPath))
            File.Delete(partialPath);

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered whole in
        // memory.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // Only 200 is accepted, so other 2xx codes such as 206 Partial Content count as failures.
        if (resp.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Artifact download failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // Both streams are disposed before the file is measured and hashed. This flushes the
        // buffered writes and releases the exclusive FileShare.None handle.
        await using (var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var fs = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, options.DownloadBufferSize, FileOptions.SequentialScan))
        {
            await net.CopyToAsync(fs, options.DownloadBufferSize, ct).ConfigureAwait(false);
        }

        // Verify size from file
        var fi = new FileInfo(partialPath);
        // A manifest size of zero or less skips this check; the SHA-256 comparison below still
        // applies.
        if (manifest.SizeBytes > 0 && fi.Length != manifest.SizeBytes)
            throw new IntegrityException($"Size mismatch. Expected {manifest.SizeBytes} bytes, got {fi.Length} bytes.");

        // Verify sha256
        var sha = await ComputeSha256HexAsync(partialPath, ct).ConfigureAwait(false);
        // The comparison trims both sides and ignores case, so an uppercase hex digest in the
        // manifest still matches.
        if (!StringEqualsHex(manifest.Sha256, sha))
            throw new IntegrityException($"SHA256 mismatch. Expected {manifest.Sha256}, got {sha}.");

        // Move into final location  (atomic-ish on same volume)
        if (File.Exists(finalPath))
            File.Delete(finalPath);

        // File.Move throws if the target exists, hence the delete before it. The two steps are
        // separate, so the final name is briefly absent.
        File.Move(partialPath, finalPath);

        return new DownloadResult(
            Manifest: manifest,
            FilePath: finalPath);
    }

    // ---------- Endpoints ----------

    public async Task<Manifest> GetManifestAsync(
        string productId,
        string channel,
        CancellationToken ct = default)
    {
        var uri = new Uri(_baseUri, $"/api/v1/manifest?product={Uri.EscapeDataString(productId)}&channel={Uri.EscapeDataString(channel)}");
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // A 404 means no release exists for this product and channel. It is reported as a protocol
        // error, unlike the HttpRequestException raised for other failures.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new UpdaterProtocolException($"No published release for product='{productId}', channel='{channel}'.");

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Manifest request failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseManifest(json);
    }

    /// <summary>
    /// Parses the manifest strictly: a missing or null required field throws
    /// UpdaterProtocolException. A missing or null notes field becomes an empty string, and kid and
    /// sig become null when absent, null or blank.
    /// </summary>
    private static Manifest ParseManifest(string json)
    {
        // Hard parse: required fields must exist.

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Returns a string field. When the field is not required, a missing or null value yields
        // an empty string. A non-string value such as a number makes GetString throw
        // InvalidOperationException rather than a protocol error.
        static string Req(string name, ref JsonElement r, bool required = true)
        {
            if (!r.TryGetProperty(name, out var el))
            {
                if (required) throw new UpdaterProtocolException($"Manifest missing '{name}'.");
                return "";
            }
            if (el.ValueKind == JsonValueKind.Null)
            {
                if (required) throw new UpdaterProtocolException($"Manifest '{name}' is null.");
                return "";
            }
            return el.GetString() ?? "";
        }

        // size_bytes must be a JSON number. GetInt64 throws FormatException for a value with a
        // fraction or one outside the Int64 range.
        static long ReqInt64(string name, ref JsonElement r, bool required = true)
        {
            if (!r.TryGetProperty(name, out var el))
            {
                if (required) throw new UpdaterProtocolException($"Manifest missing '{name}'.");
                return 0;
            }
            if (el.ValueKind != JsonValueKind.Number)
                throw new UpdaterProtocolException($"Manifest '{name}' not a number.");
            return el.GetInt64();
        }

        static string? OptStr(string name, ref JsonElement r)
        {
            if (!r.TryGetProperty(name, out var el)) return null;
            if (el.ValueKind == JsonValueKind.Null) return null;
            var s = el.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        var productId = Req("product_id", ref root);
        var channel = Req("channel", ref root);
        var version = Req("version", ref root);
        var artifactUrl = Req("artifact_url", ref root);
        var sha256 = Req("sha256", ref root);
        var sizeBytes = ReqInt64("size_bytes", ref root);
        var publishedAt = Req("published_at", ref root);
        var notes = Req("notes", ref root, required: false);

        var kid = OptStr("kid", ref root);
        var sig = OptStr("sig", ref root);

        return new Manifest(
            ProductId: productId,
            Channel: channel,
            Version: version,
            ArtifactUrl: artifactUrl,
            Sha256: sha256,
            SizeBytes: sizeBytes,
            PublishedAt: publishedAt,
            Notes: notes,
            Kid: kid,
            Sig: sig
        );
    }

    private async Task VerifyManifestSignatureAsync(Manifest manifest, ClientOptions options, CancellationToken ct)
    {
        // Callers reach this method only with non-blank kid and sig, which the null-forgiving
        // reads rely on.
        var kid = manifest.Kid!;
        var sigB64 = manifest.Sig!;

        bool? isActive = null;
        bool? isRevoked = null;

        // Strict mode costs an extra request for the whole key list on every verification. The
        // status found here is passed along and stored with the cache entry.
        if (options.StrictKeyStatusCheck)
        {
            var keys = await GetKeysListAsync(ct).ConfigureAwait(false);
            // The kid match is ordinal and case-sensitive.
            var match = keys.Find(k => string.Equals(k.Kid, kid, StringComparison.Ordinal));
            if (match is null)
                throw new UpdaterProtocolException($"kid '{kid}' not found in /api/v1/keys.");

            isActive = match.IsActive;
            isRevoked = match.IsRevoked;

            // A key must be both active and not revoked; either condition alone is enough to
            // reject it.
            if (match.IsRevoked || !match.IsActive)
                throw new UpdaterProtocolException($"kid '{kid}' is not active (revoked={match.IsRevoked}, active={match.IsActive}).");
        }

        // Fetch/retrieve cached public key
        var pub32 = await GetPublicKey32Async(kid, isActive, isRevoked, options, ct).ConfigureAwait(false);

        // The server cannot vouch for its own key: only a key this client trusts may sign.
        if (!_trustedKeys.Exists(k => CryptographicOperations.FixedTimeEquals(k, pub32)))
            throw new SignatureException($"kid '{kid}' is not a trusted signing key.");

        // Build the unsigned body bytes: must match Cloudflare exactly:
        // { product_id, channel, version, artifact_url, sha256, size_bytes, published_at, notes }
        var unsigned = BuildUnsignedManifestJsonBytes(manifest);

        byte[] sigBytes;
        try
        {
            // The signature is standard base64. Malformed base64 is rethrown as a protocol error
            // that keeps the original exception as its inner exception.
            sigBytes = Convert.FromBase64String(sigB64);
        }
        catch (FormatException ex)
        {
            throw new UpdaterProtocolException("Manifest sig is not valid base64.", ex);
        }

        // Both lengths are checked before NSec is called, so malformed input gives a descriptive
        // protocol error rather than a library exception.
        if (sigBytes.Length != 64)
            throw new UpdaterProtocolException($"Invalid Ed25519 signature length: {sigBytes.Length} (expected 64).");

        if (pub32.Length != 32)
            throw new UpdaterProtocolException($"Invalid Ed25519 public key length: {pub32.Length} (expected 32).");

        // Verify using NSec (libsodium-backed).
        var alg = NSec.Cryptography.SignatureAlgorithm.Ed25519;

        PublicKey publicKey;
        try
        {
            // Import failures of any kind are rethrown as one protocol exception type for bad key
            // material.
            publicKey = PublicKey.Import(alg, pub32, KeyBlobFormat.RawPublicKey);
        }
        catch (Exception ex)
        {
            throw new UpdaterProtocolException("Failed to import Ed25519 public key.", ex);
        }

        // Verify returns false rather than throwing on a bad signature. That false becomes a
        // SignatureException, separate from the protocol errors above.
        var ok = alg.Verify(publicKey, unsigned, sigBytes);
        if (!ok)
            throw new SignatureException("Manifest signature verification failed.");
    }

    // ---------- /api/v1/keys and /api/v1/keys/<kid> ----------

    public sealed record KeyInfo(
        string Kid,
        string PubB64,
        bool IsActive,
        bool IsRevoked,
        string CreatedAt,
        string RotatedAt
    );

    /// <summary>
    /// Reads the full key list. A missing or null string field defaults to empty, while is_active
    /// and is_revoked must be present booleans or the whole list is rejected.
    /// </summary>
    private async Task<List<KeyInfo>> GetKeysListAsync(CancellationToken ct)
    {
        var uri = new Uri(_baseUri, "/api/v1/keys");
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Keys list request failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);

        // The response must be an object with a keys array. An empty array is allowed, and then
        // every kid lookup fails.
        if (!doc.RootElement.TryGetProperty("keys", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new UpdaterProtocolException("Keys list response missing 'keys' array.");

        var list = new List<KeyInfo>();
        foreach (var el in arr.EnumerateArray())
        {
            list.Add(new KeyInfo(
                Kid: GetStr(el, "kid"),
                PubB64: GetStr(el, "pub_b64"),
                IsActive: GetBool(el, "is_active"),
                IsRevoked: GetBool(el, "is_revoked"),
                CreatedAt: GetStr(el, "created_at"),
                RotatedAt: GetStr(el, "rotated_at")
            ));
        }
        return list;

        static string GetStr(JsonElement el, string n)
            => el.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null ? (v.GetString() ?? "") : "";

        static bool GetBool(JsonElement el, string n)
        {
            if (!el.TryGetProperty(n, out var v)) throw new UpdaterProtocolException($"Keys list missing '{n}'.");
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new UpdaterProtocolException($"Keys list field '{n}' not bool."),
            };
        }
    }

    /// <summary>
    /// Returns the 32 raw public-key bytes for a kid. A cache entry is used while it is no older
    /// than the TTL; otherwise the key is fetched from /api/v1/keys/&lt;kid&gt; and the cache is
    /// refreshed.
    /// </summary>
    private async Task<byte[]> GetPublicKey32Async(
        string kid,
        bool? isActive,
        bool? isRevoked,
        ClientOptions options,
        CancellationToken ct)
    {
        // A zero TTL means the option was left unset, so 15 minutes is used.
        var ttl = options.KeyCacheTtl == default ? TimeSpan.FromMinutes(15) : options.KeyCacheTtl;

        lock (_cacheLock)
        {
            if (_keyCache.TryGetValue(kid, out var cached))
            {
                // A cached array is cloned on return so a caller cannot alter the cached key. An
                // expired entry stays in place until the write after the fetch below overwrites
                // it.
                if (DateTimeOffset.UtcNow - cached.CachedAt <= ttl)
                    return (byte[])cached.Pub32.Clone();
            }
        }

        // The kid is percent-escaped so that it stays a single path segment.
        var uri = new Uri(_baseUri, $"/api/v1/keys/{Uri.EscapeDataString(kid)}");
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Key fetch failed for kid '{kid}': {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // The key endpoint returns the raw key bytes as the response body, not JSON or base64, so
        // the body must be exactly 32 bytes long.
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (bytes.Length != 32)
            throw new UpdaterProtocolException($"Key endpoint returned {bytes.Length} bytes for kid '{kid}' (expected 32).");

        // The lock is not held during the HTTP request. Two concurrent misses for the same kid
        // both fetch, and the later write wins.
        lock (_cacheLock)
        {
            _keyCache[kid] = new CachedKey(bytes, isActive, isRevoked, DateTimeOffset.UtcNow);
        }

        return bytes;
    }

    /// <summary>
    /// Rebuilds the exact byte sequence the server signed from the parsed manifest fields. Changing
    /// the field order, names, indentation or escaping, or writing size_bytes as a string, changes
    /// the bytes, and every signature check would then fail.
    /// </summary>
    private static byte[] BuildUnsignedManifestJsonBytes(Manifest m)
    {
        // ORDER MATTERS. This must exactly match the Cloudflare signed body construction, which
        // escapes only what JSON requires, so '&', '+' and non-ASCII text stay as they are.
        using var ms = new MemoryStream();
        // With Indented false the output is compact, with no whitespace between tokens.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false, SkipValidation = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("product_id", m.ProductId);
            w.WriteString("channel", m.Channel);
            w.WriteString("version", m.Version);
            w.WriteString("artifact_url", m.ArtifactUrl);
            w.WriteString("sha256", m.Sha256);
            w.WriteNumber("size_bytes", m.SizeBytes);
            w.WriteString("published_at", m.PublishedAt);
            // A manifest without notes is signed with an empty notes string, so the field is
            // always written.
            w.WriteString("notes", m.Notes ?? "");
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    // ---------- Version comparison (semver + pre-release) ----------

    private sealed record SemVer(int Major, int Minor, int Patch, string? PreRelease);

    /// <summary>
    /// Orders two version strings as semantic versions: the result is negative when a ranks lower,
    /// zero when equal and positive when higher.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var va = ParseSemVer(a);
        var vb = ParseSemVer(b);

        // Core parts are compared as integers, so 1.10.0 ranks above 1.9.0.
        var cmp = va.Major.CompareTo(vb.Major);
        if (cmp != 0) return cmp;

        cmp = va.Minor.CompareTo(vb.Minor);
        if (cmp != 0) return cmp;

        cmp = va.Patch.CompareTo(vb.Patch);
        if (cmp != 0) return cmp;

        // If one has prerelease, base version lower.
        bool ap = !string.IsNullOrEmpty(va.PreRelease);
        bool bp = !string.IsNullOrEmpty(vb.PreRelease);

        // A pre-release ranks below the same release: 1.2.3-beta against 1.2.3 returns -1.
        if (ap && !bp) return -1;
        if (!ap && bp) return 1;

        // If both are prerelease or both release, compare the dot-separated prerelease identifiers
        // in turn: numeric ones as numbers and below alphanumeric ones, the rest ordinally, so
        // rc.2 < rc.10. When all shared identifiers are equal, the longer list ranks higher.
        var ia = (va.PreRelease ?? "").Split('.');
        // For two plain releases each list is a single empty string, and these compare equal, so
        // the result is 0.
        var ib = (vb.PreRelease ?? "").Split('.');
        for (var i = 0; i < Math.Min(ia.Length, ib.Length); i++)
        {
            // NumberStyles.None rejects signs and whitespace. An identifier too large for a long
            // fails to parse and is compared as text.
            bool na = long.TryParse(ia[i], NumberStyles.None, CultureInfo.InvariantCulture, out var xa);
            bool nb = long.TryParse(ib[i], NumberStyles.None, CultureInfo.InvariantCulture, out var xb);
            // Traced for rc.2 against rc.10: rc equals rc ordinally, then 2 and 10 are both
            // numeric, and 2 < 10 gives -1. A numeric identifier against a text one makes the
            // numeric side rank lower.
            cmp = na && nb ? xa.CompareTo(xb) : na ? -1 : nb ? 1 : string.CompareOrdinal(ia[i], ib[i]);
            if (cmp != 0) return cmp;
        }
        // alpha against alpha.1 has equal shared identifiers, so the shorter list ranks lower and
        // -1 is returned.
        return ia.Length.CompareTo(ib.Length);
    }

    /// <summary>
    /// Lenient and never throws on bad text. For v2.0.1-beta.3+build.7 it drops the v, cuts off
    /// +build.7, takes beta.3 as the pre-release and yields 2, 0, 1.
    /// </summary>
    private static SemVer ParseSemVer(string s)
    {
        // Accepts: 1.2.3, v1.2.3, 1.2.3-alpha, 1.2.3-alpha.2
        // Ignores build metadata (+...)
        if (string.IsNullOrWhiteSpace(s)) return new SemVer(0, 0, 0, null);

        s = s.Trim();
        if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            s = s[1..];

        // strip build metadata
        var plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus];

        string? pre = null;
        // The first dash splits the core from the pre-release, so any later dashes stay inside the
        // pre-release text.
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s[(dash + 1)..];
            s = s[..dash];
        }

        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int major = parts.Length > 0 ? SafeInt(parts[0]) : 0;
        int minor = parts.Length > 1 ? SafeInt(parts[1]) : 0;
        int patch = parts.Length > 2 ? SafeInt(parts[2]) : 0;

        return new SemVer(major, minor, patch, pre);

        // NumberStyles.Integer accepts surrounding whitespace and a leading sign. Values outside
        // the int range fall back to 0.
        static int SafeInt(string x) => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    // ---------- Hash helpers ----------

    private static async Task<string> ComputeSha256HexAsync(string filePath, CancellationToken ct)
    {
        // Opened only after the writer is closed, and hashed in a single streaming pass.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        return ConvertToLowerHex(bytes);
    }

    private static string ConvertToLowerHex(byte[] bytes)
    {
        // Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 digest becomes a
        // 64-character string.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    private static bool StringEqualsHex(string expected, string actual)
    {
        // Null inputs are treated as empty, and surrounding whitespace is ignored on both sides.
        expected = (expected ?? "").Trim();
        actual = (actual ?? "").Trim();
        // Both should be lowercase hex from server; accept case-insensitive compare for safety.
        return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- Internal record ----------

    private sealed record CachedKey(byte[] Pub32, bool? IsActive, bool? IsRevoked, DateTimeOffset CachedAt);

    /// <summary>
    /// Parsed release manifest. After ParseManifest every field but Kid and Sig is non-null, and
    /// Notes is empty when the field was missing or null.
    /// </summary>
    public sealed record Manifest(
        string ProductId,
        string Channel,
        string Version,
        string ArtifactUrl,
        string Sha256,
        long SizeBytes,
        string PublishedAt,
        string Notes,
        string? Kid,
        string? Sig
    );

    /// <summary>
    /// RemoteManifest is the manifest as fetched, verified when it carried a signature, and is
    /// meant to be passed to DownloadUpdateAsync.
    /// </summary>
    public sealed record UpdateCheckResult(
        bool UpdateAvailable,
        string InstalledVersion,
        Manifest RemoteManifest
    );

    /// <summary>
    /// FilePath is the final staged path, which is filled only after the size and hash checks pass.
    /// </summary>
    public sealed record DownloadResult(
        Manifest Manifest,
        string FilePath
    );
}
