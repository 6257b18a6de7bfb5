/*
 * Modal dialog for account actions. After ShowDialog, the caller reads SelectedAction: 0 means
 * closed with DialogResult false, 1 means change password, and 2 means log out, both with
 * DialogResult true.
 */
using System.Windows;

namespace ElsaVo.App.Windows;

public partial class AccountManageWindow : Window
{
    public int SelectedAction { get; private set; }

    public AccountManageWindow(string username)
    {
        InitializeComponent();
        // A null or empty username leaves the label blank.
        UsernameDisplay.Text = string.IsNullOrEmpty(username) ? "" : $"当前账号: {username}";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = 0;
        DialogResult = false;
        Close();
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = 1;
        DialogResult = true;
        Close();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = 2;
        DialogResult = true;
        Close();
    }
}
