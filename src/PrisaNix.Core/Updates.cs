using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrisaNix.Core;

/// <summary>
/// The manifest the app reads to decide whether to update, e.g.
/// {"version":"1.0.9","url":"https://.../Setup.x64.exe","sha256":"ab12…","size":48262576}
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
}

/// <summary>
/// Pure helpers for the update check, split out so they are testable without a network.
/// The app fetches the manifest over HTTPS and compares with IsNewer; this class never touches the network.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Downloads are only accepted from this host or its subdomains. Changing it also requires
    /// changing the host check in ResolveDownload.
    /// </summary>
    public const string ManifestUrl = "https://prisanix.example/app/windows.json";

    /// <summary>True when <paramref name="remote"/> is a strictly higher version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string remote, string current)
    {
        // An unparseable version on either side means "not newer", so a malformed manifest never
        // triggers an update.
        if (!TryParse(remote, out Version? r)) return false;
        if (!TryParse(current, out Version? c)) return false;
        return r > c;
    }

    /// <summary>
    /// Parse "1.0.8", "v1.0.8+5", "1.0" into a four-part version. Pre-release or build tags after
    /// "+" or "-" are ignored; build metadata does not make versions unequal.
    /// </summary>
    private static bool TryParse(string? s, out Version v)
    {
        v = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        // TrimStart removes every leading v or V, so "vv1.2" parses as "1.2".
        string t = s.Trim().TrimStart('v', 'V');
        // Cutting at the first space, '+' or '-' drops any suffix, so "1.0.8-beta" and "1.0.8"
        // compare as equal.
        int cut = t.IndexOfAny(['+', '-', ' ']);
        if (cut >= 0) t = t[..cut];
        // Version.TryParse rejects a bare "2", so it becomes "2.0".
        if (!Version.TryParse(t.Contains('.') ? t : t + ".0", out Version? parsed)) return false;
        v = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }

    /// <summary>
    /// Resolve the package link against the manifest URL. The update package must live on the
    /// update host or one of its subdomains, over HTTPS; anything else yields null.
    /// </summary>
    public static Uri? ResolveDownload(string manifestUrl, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri? baseUri)) return null;
        // A relative link such as "Setup.exe" resolves against the manifest's directory, and an
        // absolute link replaces it. The checks below apply to the result either way.
        if (!Uri.TryCreate(baseUri, url, out Uri? resolved)) return null;
        if (resolved.Scheme != Uri.UriSchemeHttps) return null;
        // IdnHost gives the punycode form, so a look-alike Unicode host cannot pass the ordinal
        // suffix comparison.
        string host = resolved.IdnHost.ToLowerInvariant();
        // The leading dot in the suffix rejects hosts like "evilprisanix.example".
        if (host != "prisanix.example" && !host.EndsWith(".prisanix.example", StringComparison.Ordinal)) return null;
        return resolved;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end. Lowercase matches the usual manifest
    /// form, though callers compare case-insensitively.
    /// </summary>
    public static string Sha256Hex(Stream s) =>
        Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();

    /// <summary>True when the manifest checksum is 64 hex characters.</summary>
    public static bool ValidSha(string? sha) => sha is { Length: 64 } && sha.All(Uri.IsHexDigit);
}

/// <summary>
/// Fetches the update manifest and downloads the installer. Uses a deliberately long
/// timeout, because the installer is large and links can be slow.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _manifestUrl;

    public UpdateClient(string userAgent,
                        string manifestUrl = UpdateCheck.ManifestUrl,
                        HttpMessageHandler? handler = null)
    {
        _manifestUrl = manifestUrl;
        // Only an injected handler is disposed with the client.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        // This whole-request timeout also caps the installer download. The manifest fetch uses its
        // own 20-second limit.
        _http.Timeout = TimeSpan.FromMinutes(10);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>Fetch the manifest, or null if the check fails (offline, server down, malformed).</summary>
    public async Task<UpdateInfo?> GetInfoAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            // The timestamp query string varies the URL so caches along the way do not serve a
            // stale manifest.
            string json = await _http.GetStringAsync(_manifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), cts.Token)
                                     .ConfigureAwait(false);
            return JsonSerializer.Deserialize<UpdateInfo>(json, Json.Options);
        }
        catch (Exception e) when ((e is HttpRequestException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Download to a temp file, streaming, with progress (0..1). The update only counts if the
    /// manifest origin, size, and SHA-256 all match. Throws on cancellation; returns an error
    /// string on a network failure or an integrity mismatch.
    /// </summary>
    public async Task<string?> DownloadAsync(UpdateInfo info, string destPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Uri? source = UpdateCheck.ResolveDownload(_manifestUrl, info.Url);
        // The URL is checked before any request, so a rejected link never causes network traffic.
        if (source is null) return "update link is not on prisanix.example";
        if (!UpdateCheck.ValidSha(info.Sha256)) return "update has no valid sha256";

        string tmp = destPath + ".part";
        try
        {
            using (HttpResponseMessage resp = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) return $"download failed: HTTP {(int)resp.StatusCode}";

                // Used only to scale progress. Without Content-Length or a manifest size, progress
                // is never reported.
                long totalBytes = resp.Content.Headers.ContentLength ?? info.Size;

                using (Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        if (totalBytes > 0) progress?.Report(Math.Min(1.0, done / (double)totalBytes));
                    }
                }
            }

            // Verify size AND checksum before this is allowed near the installer.
            long actual = new FileInfo(tmp).Length;
            // A size of 0 in the manifest skips this check, leaving the checksum as the only
            // guard.
            if (info.Size > 0 && actual != info.Size)
            {
                File.Delete(tmp);
                return $"download size mismatch ({actual} vs {info.Size} bytes)";
            }

            string sha;
            using (var check = File.OpenRead(tmp))
                sha = UpdateCheck.Sha256Hex(check);
            // The manifest hash may be upper or lower case.
            if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                return "download checksum mismatch";
            }

            // Move into place only once verified.
            File.Move(tmp, destPath, overwrite: true);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(tmp);
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            TryDelete(tmp);
            return "download failed: " + e.Message;
        }
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

    public void Dispose() => _http.Dispose();
}
