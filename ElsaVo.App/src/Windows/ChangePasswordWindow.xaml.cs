using System.Windows;

namespace ElsaVo.App.Windows;

/// <summary>
/// Collects the old and new password; the caller sends them straight on, so the confirm field and
/// the 6-character minimum of the login window are checked here. DialogResult is true only when
/// they pass.
/// </summary>
public partial class ChangePasswordWindow : Window
{
    public string OldPassword => OldPasswordBox.Password;
    public string NewPassword => NewPasswordBox.Password;

    public ChangePasswordWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => OldPasswordBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var error = string.IsNullOrEmpty(OldPassword) ? "请输入当前密码"
            : NewPassword.Length < 6 ? "密码至少6位"
            : NewPassword != ConfirmPasswordBox.Password ? "两次密码不一致"
            : null;
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
