/*
 * Backs the server list: it fetches the server configuration once, keeps the full list, and
 * rebuilds the bound Servers collection from it whenever the search text or filter changes. Each
 * rebuilt entry is a ServerNodeViewModel seeded with favorites read from a text file and with any
 * cached latency. A latency test probes every shown server over TCP in parallel and then stores
 * the results in LatencyCache. Favorites are kept as one server id per line in a local file, read
 * again on each filter pass and rewritten on each toggle.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;

namespace ElsaVo.App.ViewModels;

public partial class NodeListViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly Action<ServerConfig> _onServerSelected;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private int _selectedFilter;

    [ObservableProperty]
    private bool _isTestingLatency;

    [ObservableProperty]
    private string _statusMessage = "";

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedFilterChanged(int value) => ApplyFilter();
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatusMessage));

    public ObservableCollection<ServerNodeViewModel> Servers { get; } = [];

    /// <summary>
    /// Unfiltered list from the last load; Servers is only ever filled from it by ApplyFilter.
    /// </summary>
    private List<ServerConfig> _allServers = [];

    public NodeListViewModel(IAuthService authService, Action<ServerConfig> onServerSelected)
    {
        _authService = authService;
        _onServerSelected = onServerSelected;

        // Not awaited, so the constructor returns before the config arrives and Servers starts
        // empty.
        LoadServers();
    }

    private async Task LoadServers()
    {
        try
        {
            App.Log("NodeListVM: loading config...");
            var config = await _authService.GetConfigAsync();
            App.Log($"NodeListVM: {config.Servers.Count} servers loaded");
            _allServers = config.Servers;
            StatusMessage = "";
            ApplyFilter();
        }
        catch (Exception ex)
        {
            App.Log("NodeListVM error: " + ex.Message);
            _allServers = [];
            ApplyFilter();
            // On failure the list is emptied, and the message is shown as is when it contains one
            // of three keywords, otherwise with a load-failure prefix.
            StatusMessage = ex.Message.Contains("过期") || ex.Message.Contains("续费") || ex.Message.Contains("充值")
                ? ex.Message
                : "节点加载失败：" + ex.Message;
        }
    }

    private void ApplyFilter()
    {
        Servers.Clear();
        var filtered = _allServers.AsEnumerable();

        // Filter 0 shows everything, 1 only recommended servers, 2 only favorites; any other value
        // also shows everything.
        if (SelectedFilter == 1)
            filtered = filtered.Where(s => s.IsRecommend);
        else if (SelectedFilter == 2)
            filtered = filtered.Where(s => IsFavorite(s.Id));

        // Search matches the name or the country, case-insensitively, on top of the filter.
        if (!string.IsNullOrWhiteSpace(SearchText))
            filtered = filtered.Where(s =>
                s.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                s.Country.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        foreach (var server in filtered)
            Servers.Add(new ServerNodeViewModel(server, _onServerSelected, LoadFavorites()));
    }

    [RelayCommand]
    private async Task TestLatencyAsync()
    {
        // Stops a second run while one is in progress; the flag is cleared only after the save.
        if (IsTestingLatency) return;
        IsTestingLatency = true;

        await Task.WhenAll(Servers.Select(async server =>
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Each connect is cancelled after three seconds; that cancellation and any connect
                // error both record -2.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await tcp.ConnectAsync(server.Server.Address, server.Server.Port, cts.Token);
                sw.Stop();
                server.Latency = (int)sw.ElapsedMilliseconds;
            }
            catch
            {
                server.Latency = -2;
            }
        }));

        // Saves only after all probes finish, so the latest value of each shown server is written.
        LatencyCache.Save(Servers);
        IsTestingLatency = false;
    }

    private static bool IsFavorite(int serverId)
    {
        var path = GetFavoritesPath();
        if (!File.Exists(path)) return false;
        var favs = File.ReadAllLines(path);
        return favs.Contains(serverId.ToString());
    }

    private static HashSet<string> LoadFavorites()
    {
        var path = GetFavoritesPath();
        if (!File.Exists(path)) return [];
        return new HashSet<string>(File.ReadAllLines(path));
    }

    public static void ToggleFavorite(int serverId)
    {
        var path = GetFavoritesPath();
        var favs = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        var id = serverId.ToString();
        if (favs.Contains(id))
            favs.Remove(id);
        else
            favs.Add(id);
        // WriteAllLines does not create the ElsaVo folder, so this throws if that folder does
        // not exist.
        File.WriteAllLines(path, favs);
    }

    private static string GetFavoritesPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaVo", "favorites.txt");
}
