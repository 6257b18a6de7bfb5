/*
 * Keeps a list of blocked domain names fetched as plain text from /api/hosts and cached on disk as
 * a hosts file plus a small JSON meta file. SyncAsync downloads and normalizes the list, then
 * compares its hash-based version and count with the meta file. It rewrites the hosts file only on
 * change, then refreshes the meta and the in-memory cache. Readers go through GetDomains, which
 * reparses the hosts file whenever its last-write time differs from the stamp taken at load. One
 * lock guards the cache, its stamp, the version and the sync time.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElsaVo.Core.Api;

namespace ElsaVo.Core.Hosts;

/// <summary>
/// Outcome of one sync: on failure only Error is set; on success Count is the number of normalized
/// domains and Changed tells whether the hosts file was rewritten.
/// </summary>
public sealed class HostsSyncResult
{
    public bool Success { get; init; }
    public int Count { get; init; }
    public bool Changed { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// 安全域名拦截表（对齐 Kotlin HostsBlocklist.kt）。
/// 从 /api/hosts 拉取纯文本表并落盘缓存。
/// </summary>
public static class HostsBlocklist
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElsaVo",
        "hosts");

    private static readonly string HostsPath = Path.Combine(Dir, "remote_hosts.txt");
    private static readonly string MetaPath = Path.Combine(Dir, "meta.json");

    private static readonly object LockObj = new();
    private static List<string>? _cache;
    private static DateTime _cacheStamp;
    private static string _version = "";
    /// <summary>
    /// Sync time in Unix milliseconds from this process; it stays zero until a sync succeeds, which
    /// makes LastSyncAt fall back to the meta file.
    /// </summary>
    private static long _syncAtMs;

    public static int Count => GetDomains().Count;
    public static IReadOnlyList<string> Domains => GetDomains();

    public static DateTime? LastSyncAt
    {
        get
        {
            if (_syncAtMs > 0)
                return DateTimeOffset.FromUnixTimeMilliseconds(_syncAtMs).LocalDateTime;
            var meta = LoadMeta();
            // A missing or unreadable meta file gives zero here, which is reported as null.
            if (meta.syncAt <= 0) return null;
            return DateTimeOffset.FromUnixTimeMilliseconds(meta.syncAt).LocalDateTime;
        }
    }

    public static string StatusText
    {
        get
        {
            // Reading Count loads or reparses the hosts file when needed, so the text reflects the
            // file on disk.
            var count = Count;
            if (count <= 0)
                return "暂无规则（连接时自动同步）";
            return $"已启用 · {count} 条规则";
        }
    }

    public static async Task<HostsSyncResult> SyncAsync(string baseUrl, int timeoutSeconds = 10)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return new HostsSyncResult { Success = false, Error = "API 地址为空" };

            // A new client per call carries the timeout; a timeout or a non-success status
            // surfaces as an exception handled by the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            http.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("ElsaVo-Desktop", "4.3.1"));

            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/api/hosts");
            req.Headers.TryAddWithoutValidation("Accept", "text/plain");

            using var resp = await http.SendAsync(req);
            resp.EnsureSuccessStatusCode();

            var body = await resp.Content.ReadAsStringAsync();
            var domains = ParseHosts(body);
            var meta = LoadMeta();
            var version = ComputeVersion(domains);
            // A missing or unreadable meta file gives version "" and count 0, which never match a
            // computed version, so the next sync always rewrites the hosts file.
            var changed = domains.Count != meta.count || version != meta.version;

            if (changed)
            {
                // If writing the hosts file throws, control jumps to the catch before the meta or
                // cache change, so the previous data stays in place.
                WriteHostsFile(domains);
                AppLog($"HostsBlocklist: rules updated, {domains.Count} domains (version {version})");
            }

            var syncAt = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // The meta is rewritten even when nothing changed, so the sync time advances on every
            // successful fetch; failures here are only logged.
            WriteMeta(version, syncAt, domains.Count);
            lock (LockObj)
            {
                _cache = domains;
                // Taking the stamp after the write keeps the next GetDomains call from reparsing
                // the file just stored.
                _cacheStamp = GetHostsStamp();
                _version = version;
                _syncAtMs = syncAt;
            }

            return new HostsSyncResult { Success = true, Count = domains.Count, Changed = changed };
        }
        catch (Exception ex)
        {
            AppLog($"HostsBlocklist: sync failed (keep cache): {ex.Message}");
            return new HostsSyncResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>从 hosts 文本中解析业务域名清单（兼容 "0.0.0.0 domain" 与 "domain" 两种行格式）。</summary>
    public static List<string> ParseHosts(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return [];
        // The sorted, case-insensitive set drops duplicates and gives a stable order, which
        // ComputeVersion needs so the same rules always hash the same.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on line feeds alone is enough because NormalizeHost trims the carriage return
        // left on CRLF lines.
        foreach (var line in content.Split('\n'))
        {
            var host = NormalizeHost(line);
            if (!string.IsNullOrEmpty(host)) set.Add(host);
        }
        return [.. set];
    }

    public static string? NormalizeHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var line = raw.Trim();
        // Whole-line comments in either "#" or "//" style are skipped before any parsing.
        if (line.StartsWith('#') || line.StartsWith("//")) return null;

        var hash = line.IndexOf('#');
        if (hash >= 0) line = line[..hash].Trim();
        var slashes = line.IndexOf("//", StringComparison.Ordinal);
        if (slashes >= 0) line = line[..slashes].Trim();
        if (line.Length == 0) return null;

        var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var host = tokens[^1];
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = host[7..];
        else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host[8..];

        var cut = host.IndexOfAny(['/', '?', '#']);
        if (cut >= 0) host = host[..cut];
        // Bracketed IPv6 literals are rejected outright.
        if (host.StartsWith('[') && host.EndsWith(']')) return null;

        // A trailing part after the last colon is removed only if it parses as an integer, so
        // "host:8080" becomes "host".
        var port = host.LastIndexOf(':');
        if (port >= 0
            && int.TryParse(host.AsSpan(port + 1), out _))
            host = host[..port];

        if (host.StartsWith("*.", StringComparison.Ordinal)) host = host[2..];
        host = host.Trim('.').ToLowerInvariant();
        if (host.Length == 0) return null;
        if (IPAddress.TryParse(host, out _)) return null;
        // A name needs at least one letter and 3 to 253 characters, 253 being the longest DNS name
        // in text form.
        if (!host.Any(char.IsLetter) || host.Length < 3 || host.Length > 253) return null;
        foreach (var ch in host)
        {
            if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-') continue;
            return null;
        }

        return host;
    }

    /// <summary>
    /// Returns the shared cached list; a read error is logged and cached as empty until the file's
    /// timestamp changes.
    /// </summary>
    private static List<string> GetDomains()
    {
        lock (LockObj)
        {
            var stamp = GetHostsStamp();
            if (_cache == null || stamp != _cacheStamp)
            {
                try
                {
                    _cache = File.Exists(HostsPath)
                        ? ParseHosts(File.ReadAllText(HostsPath))
                        : [];
                }
                catch (Exception ex)
                {
                    AppLog($"HostsBlocklist: load cache failed: {ex.Message}");
                    _cache = [];
                }
                _cacheStamp = stamp;
            }
            return _cache;
        }
    }

    private static DateTime GetHostsStamp()
    {
        try
        {
            // DateTime.MinValue stands for no file, so deleting the hosts file changes the stamp
            // and empties the cache on the next read.
            return File.Exists(HostsPath) ? File.GetLastWriteTimeUtc(HostsPath) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    private static void WriteHostsFile(List<string> domains)
    {
        Directory.CreateDirectory(Dir);
        var tmp = HostsPath + ".tmp";
        // The full list is written to a temporary file and moved over the target, so the hosts
        // file is replaced in one move rather than rewritten in place while GetDomains may read
        // it.
        File.WriteAllText(tmp, string.Join("\n", domains), new UTF8Encoding(false));
        File.Move(tmp, HostsPath, overwrite: true);
    }

    private static void WriteMeta(string version, long syncAtMs, int count)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The anonymous type yields the property names version, syncAt and count, the same
            // names LoadMeta reads back.
            var json = JsonSerializer.Serialize(new
            {
                version,
                syncAt = syncAtMs,
                count,
            });
            File.WriteAllText(MetaPath, json);
        }
        catch (Exception ex)
        {
            AppLog($"HostsBlocklist: write meta failed: {ex.Message}");
        }
    }

    private static (string version, long syncAt, int count) LoadMeta()
    {
        try
        {
            if (!File.Exists(MetaPath)) return ("", 0, 0);
            var doc = JsonDocument.Parse(File.ReadAllText(MetaPath));
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            // GetInt64 and GetInt32 throw on non-numeric values, which the catch turns into the
            // empty default.
            var syncAt = root.TryGetProperty("syncAt", out var s) ? s.GetInt64() : 0L;
            var count = root.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
            return (version, syncAt, count);
        }
        catch
        {
            return ("", 0, 0);
        }
    }

    private static string ComputeVersion(List<string> domains)
    {
        var joined = string.Join("\n", domains);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // The SHA-256 of the sorted domains joined by line feeds, as 64 hex digits, is cut to its
        // first 12 and lowercased, giving a short fingerprint of the exact list.
        return Convert.ToHexString(bytes)[..12].ToLowerInvariant();
    }

    private static void AppLog(string msg)
    {
        try
        {
            // Messages go to VpnApiClient's optional Logger delegate; with none set, nothing is
            // logged.
            VpnApiClient.Logger?.Invoke(msg);
        }
        catch
        {
            // ignore logger failures
        }
    }
}
