/*
 * Keeps measured latencies per address and port in memory, loaded lazily once from a JSON file
 * under local application data and rewritten whole on each save. Get and Save both load first, so
 * either one can be the first call.
 */
using System.IO;
using System.Text.Json;

namespace ElsaVo.App.ViewModels;

public static class LatencyCache
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElsaVo", "latency_cache.json");

    private static Dictionary<string, int> _cache = new();
    private static bool _loaded;

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading so that a missing or unreadable file is not retried; any read or
        // parse failure leaves an empty cache.
        _loaded = true;
        try
        {
            if (File.Exists(CachePath))
            {
                var json = File.ReadAllText(CachePath);
                _cache = JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? new();
            }
        }
        catch { _cache = new(); }
    }

    public static int Get(string address, int port)
    {
        EnsureLoaded();
        var key = $"{address}:{port}";
        // -1 means no stored value, the same value the node view treats as untested.
        return _cache.TryGetValue(key, out var ms) ? ms : -1;
    }

    public static void Save(IEnumerable<ServerNodeViewModel> servers)
    {
        EnsureLoaded();
        foreach (var s in servers)
        {
            var key = $"{s.Server.Address}:{s.Server.Port}";
            // Merges into the existing entries, so servers missing from this list keep their old
            // values; the sentinel values -1 and -2 are stored too.
            _cache[key] = s.Latency;
        }
        try
        {
            var json = JsonSerializer.Serialize(_cache);
            File.WriteAllText(CachePath, json);
            App.Log($"LatencyCache: saved {_cache.Count} entries");
        }
        catch (Exception ex) { App.Log("LatencyCache save error: " + ex.Message); }
    }
}
