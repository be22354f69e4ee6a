/*
 * Self-updates the running executable through a fixed sequence. CheckAsync fetches latest.json and
 * accepts a release only if it is newer and passes Problem, which checks the hash format, URL,
 * size and an ECDSA signature over the name, version and hash. DownloadAsync streams the file to a
 * .download sibling while counting bytes and hashing. InstallAndRestart then swaps files by
 * renaming and starts the new executable. CleanUp runs at the next startup and removes the
 * leftover .download and .old files.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace QuavoRo.Servicos;

/// <summary>Auto-update plumbing. Deliberately dependency-free: one GET, one file, one rename.</summary>
public static class AppUpdate
{
    private const string ProductionBase = "https://download.dorbeno.example/facesconverter/";

    /// <summary>Fixed prefix of the signed input.</summary>
    public const string SignedName = "VeldeNix";

    /// <summary>
    /// 600 × 1024 × 1024 = 629,145,600 bytes. This is the largest declared size that the checks
    /// accept.
    /// </summary>
    private const long MaxBytes = 600 * 1024 * 1024;

    /// <summary>Public keys the installer is willing to accept signatures under (SubjectPublicKeyInfo, base64).</summary>
    private static readonly string[] PublicKeys =
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqZOJEPVDSjdi7ISXl/XesW78Y/LSVbK4n1b6Ak8Dhdc9Ob+QMSG1GBTWu4i60g+Nd2xGYAuGjqs4r57acIN6ew==",
    };

    private static readonly Regex ShaPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Build is -1 when the assembly version has only two parts, so it is clamped to 0; for
    /// example, 1.2 becomes 1.2.0. Revision is dropped.
    /// </summary>
    public static Version Current { get; } = Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? new(v.Major, v.Minor, Math.Max(0, v.Build))
        : new(0, 1, 0);

    public static string CurrentText => Current.ToString(3);

    private static readonly Lazy<HttpClient> LazyHttp = new(() =>
    {
        // Because the client has no timeout of its own, CheckAsync adds a 10-second deadline,
        // while DownloadAsync depends only on the caller's token.
        var c = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };  // no global timeout, deadline per call
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"VeldeNix/{CurrentText}");
        return c;
    });
    private static HttpClient Http => LazyHttp.Value;

    /// <summary>
    /// A single-file bundle reports an empty Assembly.Location. ProcessPath is needed because the
    /// install renames that file.
    /// </summary>
    public static bool CanSelfUpdate =>
        string.IsNullOrEmpty(typeof(AppUpdate).Assembly.Location) && Environment.ProcessPath is not null;

    /// <summary>FFC_UPDATE_BASE lets a local test server point this at
    /// http://127.0.0.1:PORT/latest/. Only accepted on loopback.</summary>
    private static string Base
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("FFC_UPDATE_BASE");
            return !string.IsNullOrWhiteSpace(o) && o.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
                ? (o.EndsWith('/') ? o : o + '/')
                : ProductionBase;
        }
    }

    /// <param name="ct">Cancels an in-flight request. Defaults to CancellationToken.None.</param>
    public static async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // timeout: the endpoint can stall rather than refuse quickly. 10s.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await Http.GetAsync(Base + "latest.json", limite.Token);
            if (!resp.IsSuccessStatusCode) return null;
            var r = JsonSerializer.Deserialize<Release>(await resp.Content.ReadAsStringAsync(limite.Token));
            // A release equal to or older than Current counts as no update.
            if (r is null || !Version.TryParse(r.Version, out var v) || v <= Current) return null;
            // Problem also normalizes r.Sha256 in place, and the returned release carries that
            // normalized value.
            if (Problem(r) is { } porque) { LogApp.Registrar($"Update {r.Version} ignored: {porque}"); return null; }
            return r;
        }
        // Any failure is "no update found": the app just keeps running.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException) { return null; }
    }

    private static string? Problem(Release r)
    {
        // Lowercasing here matters for two later steps: the signature input uses this form, and
        // DownloadAsync compares it against a lowercased hex digest.
        r.Sha256 = r.Sha256.Trim().ToLowerInvariant();
        if (!ShaPattern.IsMatch(r.Sha256)) return "invalid sha256";
        // The URL must begin with Base, which ties the download to the same origin as latest.json.
        if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var u) || !r.Url.StartsWith(Base, StringComparison.Ordinal)) return "unexpected url";
        if (u.Scheme != Uri.UriSchemeHttps && !Base.StartsWith("http://127.0.0.1", StringComparison.Ordinal)) return "not https";
        // A zero size is rejected as well, which matters because DownloadAsync divides by Size
        // when it reports progress.
        if (r.Size is <= 0 or > MaxBytes) return "unexpected size";
        if (!SignatureMatches(r)) return "signature does not match"; // before anything is downloaded or run
        return null;
    }

    private static bool SignatureMatches(Release r)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(r.Signature.Trim()); }
        catch (FormatException) { return false; }
        // Fixed prefix, UTF-8.
        var input = Encoding.UTF8.GetBytes($"{SignedName}|{r.Version}|{r.Sha256}");
        // The signed message is "VeldeNix|version|sha256" in UTF-8. Any listed key that verifies
        // it is enough. A malformed key is skipped and the next one is tried.
        foreach (var pem in PublicKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pem), out _);
                // VerifyData hashes the input with SHA-256 itself and expects the raw r‖s
                // signature layout rather than DER.
                if (ecdsa.VerifyData(input, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return false;
    }

    /// <summary>
    /// For example, C:\app\x.exe gives C:\app\x.exe.download and C:\app\x.exe.old.
    /// </summary>
    private static string? ExePath => Environment.ProcessPath;
    private static string DownloadPath => ExePath + ".download";
    private static string OldPath => ExePath + ".old";

    /// <summary>Progress 0..1. Verifies size while reading and sha256 before returning.</summary>
    public static async Task DownloadAsync(Release r, IProgress<double> progress, CancellationToken ct = default)
    {
        // On any failure the partial .download file is deleted and the exception is rethrown to
        // the caller.
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of buffered in memory.
            using var resp = await Http.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = r.Size;
            await using var fromNet = await resp.Content.ReadAsStreamAsync(ct);
            await using (var to = new FileStream(DownloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[1 << 17]; // 128 KB
                long got = 0;
                int n;
                while ((n = await fromNet.ReadAsync(buf, ct)) > 0)
                {
                    // Reading stops as soon as the body passes the declared size, instead of
                    // writing the whole oversized file first.
                    got += n; if (got > total) throw new InvalidDataException("The download is bigger than expected.");
                    h.AppendData(buf, 0, n);
                    await to.WriteAsync(buf.AsMemory(0, n), ct);
                    // The fraction reaches 1.0 only when exactly Size bytes have arrived.
                    progress.Report((double)got / total);
                }
                // A short body fails the byte-count check even if the bytes received so far hashed
                // correctly.
                if (got != total || Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant() != r.Sha256)
                    throw new InvalidDataException("The downloaded file doesn't match the published checksum.");
            }
            // Release notes are saved only after the file has been fully verified.
            SybeTor.Localizacao.Novidades.Guardar(r.Version, r.Notes);
        }
        catch { TryDelete(DownloadPath); throw; }
    }

    public static void InstallAndRestart()
    {
        var exe = ExePath!;
        TryDelete(OldPath);
        // Moving the current executable aside frees its name for the downloaded file.
        File.Move(exe, OldPath);           // running exe can be renamed, not overwritten
        try { File.Move(DownloadPath, exe); }
        catch { File.Move(OldPath, exe); throw; } // if this fails, at least put the old one back
        // The new process receives --updated.
        Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! });
    }

    /// <summary>On startup.</summary>
    public static void CleanUp()
    {
        // Without a process path there are no sibling files to clean up.
        if (Environment.ProcessPath is null) return;
        TryDelete(DownloadPath);
        // .old is worth a few attempts and a pause between them: the previous process may still be
        // exiting and holds its own file for a moment. If that happens this time, the next launch retries.
        for (int i = 0; i < 10 && File.Exists(OldPath); i++)
        {
            if (TryDelete(OldPath)) break;
            // Up to 10 attempts with a 300 ms pause each, about 3 seconds at most.
            Thread.Sleep(300);
        }
    }
    private static bool TryDelete(string path)
    {
        // A missing file also counts as success.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>One entry of latest.json.</summary>
    public sealed class Release
    {
        /// <summary>
        /// This must be the exact byte count, because it serves as both the upper bound and the
        /// progress denominator.
        /// </summary>
        [JsonPropertyName("tamanho_bytes")]
        public long Size { get; set; }

        [JsonPropertyName("versao")]
        public string Version { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("notas")]
        public string Notes { get; set; } = "";

        [JsonPropertyName("assinatura")]
        public string Signature { get; set; } = "";
    }
}
