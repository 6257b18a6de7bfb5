/*
 * Wraps one ServerConfig for display: its text, color and signal-bar glyphs follow from Latency,
 * and each change to Latency raises change notifications for all three. Favorite state starts from
 * the set passed in, and each later change to it toggles the id in the favorites file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElsaVo.Core.Models;

namespace ElsaVo.App.ViewModels;

public partial class ServerNodeViewModel : ObservableObject
{
    private readonly Action<ServerConfig> _onSelected;
    private readonly HashSet<string> _favorites;

    public ServerConfig Server { get; }
    public int ServerId => Server.Id;
    public string Flag => Helpers.CountryFlags.GetCountryCode(Server.Country);
    /// <summary>
    /// Strips the protocol tag in full-width or ASCII parentheses, in any case, then trims.
    /// </summary>
    public string DisplayName => Server.Name
        .Replace("（vless）", "", StringComparison.OrdinalIgnoreCase)
        .Replace("(vless)", "", StringComparison.OrdinalIgnoreCase)
        .Replace("（VLESS）", "", StringComparison.OrdinalIgnoreCase)
        .Replace("(VLESS)", "", StringComparison.OrdinalIgnoreCase)
        .Trim();
    public string Subtitle => $"{Server.Protocol.ToUpper()} · {Server.Port}";

    /// <summary>
    /// -1 and -2 are the untested and failed sentinels; all other values show as milliseconds.
    /// </summary>
    public string LatencyText => Latency switch
    {
        -1 => "未测试",
        -2 => "超时",
        < 100 => $"{Latency}ms",
        < 300 => $"{Latency}ms",
        _ => $"{Latency}ms"
    };

    /// <summary>
    /// Example: 150 skips -1, -2 and &lt; 100, then matches &lt; 300 and gets the second color; 300
    /// and above fall to the last arm.
    /// </summary>
    public string LatencyColor => Latency switch
    {
        -1 => "#888888",
        -2 => "#EF4444",
        < 100 => "#22C55E",
        < 300 => "#F59E0B",
        _ => "#EF4444"
    };

    public string SignalBars => Latency switch
    {
        -1 => "",
        -2 => "",
        < 100 => "▂▄▆█",
        < 300 => "▂▄▆░",
        _ => "▂▄░░"
    };

    [ObservableProperty]
    private int _latency;

    [ObservableProperty]
    private bool _isFavorite;

    partial void OnLatencyChanged(int value)
    {
        OnPropertyChanged(nameof(LatencyText));
        OnPropertyChanged(nameof(LatencyColor));
        OnPropertyChanged(nameof(SignalBars));
    }

    partial void OnIsFavoriteChanged(bool value)
    {
        NodeListViewModel.ToggleFavorite(Server.Id);
    }

    public ServerNodeViewModel(ServerConfig server, Action<ServerConfig> onSelected, HashSet<string> favorites)
    {
        Server = server;
        _onSelected = onSelected;
        _favorites = favorites;
        // Assigned to the field, not the property, so building the node does not toggle the file.
        _isFavorite = favorites.Contains(server.Id.ToString());
        Latency = LatencyCache.Get(server.Address, server.Port);
    }

    [RelayCommand]
    private void Select()
    {
        _onSelected(Server);
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        IsFavorite = !IsFavorite;
    }
}
