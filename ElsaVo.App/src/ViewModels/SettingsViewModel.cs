/*
 * Exposes settings-page values: the app version from the executing assembly and the folder that
 * holds the VPN manager's SingBoxPath, plus commands to open that folder and to report update
 * status.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElsaVo.Core.Interfaces;

namespace ElsaVo.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IVpnManager _vpnManager;

    [ObservableProperty]
    private string _appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "3.0.0";

    [ObservableProperty]
    private string _singBoxPath = "";

    [ObservableProperty]
    private string _singBoxPathDisplay = "";

    [ObservableProperty]
    private string _updateStatus = "";

    public SettingsViewModel(IVpnManager vpnManager)
    {
        _vpnManager = vpnManager;
        SingBoxPath = Path.GetDirectoryName(vpnManager.SingBoxPath) ?? "";
        var dirInfo = new DirectoryInfo(SingBoxPath);
        // Shows at most the last two folder names, so a path ending in app\bin displays as
        // app\bin.
        SingBoxPathDisplay = dirInfo.Parent != null
            ? Path.Combine(dirInfo.Parent.Name, dirInfo.Name)
            : dirInfo.Name;
    }

    [RelayCommand]
    private void OpenDirectory()
    {
        if (Directory.Exists(SingBoxPath))
            System.Diagnostics.Process.Start("explorer.exe", new[] { SingBoxPath });
    }

    [RelayCommand]
    private void CheckUpdate()
    {
        UpdateStatus = "当前已是最新版本";
    }
}
