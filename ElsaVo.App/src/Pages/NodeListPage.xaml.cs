/*
 * Shows the server list for picking a node. On first load it builds a NodeListViewModel with
 * IAuthService and a callback that passes the chosen server to the shared HomeViewModel and
 * navigates to a new HomePage. The code-behind forwards search text, the filter choice, latency
 * tests and favourite toggles to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;
using ElsaVo.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaVo.App.Pages;

public partial class NodeListPage : UserControl
{
    /// <summary>
    /// This is the caller's home view model, so a selection updates that instance and is reused by
    /// the new HomePage.
    /// </summary>
    private readonly HomeViewModel _homeVm;
    private NodeListViewModel? _vm;

    /// <summary>
    /// A selection always goes back to the home page.
    /// </summary>
    public NodeListPage(HomeViewModel homeVm)
    {
        InitializeComponent();
        _homeVm = homeVm;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_vm != null) return;
        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            // The selection callback prefers the main window's navigation. If there is no main
            // window, it falls back to the nearest Frame ancestor.
            _vm = new NodeListViewModel(auth, server =>
            {
                _homeVm.SelectServer(server);
                var main = Application.Current.MainWindow as MainWindow;
                if (main != null)
                    main.NavigateToPage(new HomePage(_homeVm));
                else
                    FindAncestor<Frame>(this)?.Navigate(new HomePage(_homeVm));
            });
            DataContext = _vm;
            ServerList.ItemsSource = _vm.Servers;
        }
        catch (Exception ex)
        {
            App.Log($"NodeListPage load error: {ex}");
        }
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        var frame = FindAncestor<Frame>(this);
        // Back first uses the frame's history. Without it, back opens a new HomePage in the main
        // window, and with neither it does nothing.
        if (frame?.CanGoBack == true)
        {
            frame.GoBack();
            return;
        }

        var main = Application.Current.MainWindow as MainWindow;
        if (main != null)
            main.NavigateToPage(new HomePage(_homeVm));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_vm != null) _vm.SearchText = SearchBox.Text;
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The filter is 0 when the All filter is checked, and 1 otherwise, including when its
        // state is null.
        _vm.SelectedFilter = FilterAll.IsChecked == true ? 0 : 1;
    }

    private async void TestLatency_Click(object sender, RoutedEventArgs e)
    {
        if (_vm != null) await _vm.TestLatencyCommand.ExecuteAsync(null);
    }

    private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ServerList.SelectedItem is ElsaVo.App.ViewModels.ServerNodeViewModel node)
        {
            node.SelectCommand.Execute(null);
            // The selection is cleared so that picking the same node again raises SelectionChanged
            // once more.
            ServerList.SelectedItem = null;
        }
    }

    private void FavBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is an int node id toggle a favourite; any other sender or tag is
        // ignored.
        if (sender is Button btn && btn.Tag is int nodeId)
            ElsaVo.App.ViewModels.NodeListViewModel.ToggleFavorite(nodeId);
    }
}
