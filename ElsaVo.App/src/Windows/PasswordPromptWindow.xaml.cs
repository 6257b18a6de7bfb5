using System.Windows;

namespace ElsaVo.App.Windows;

/// <summary>
/// Asks for the account password before a Google bind or unbind; DialogResult is true only when a
/// password was entered and confirmed.
/// </summary>
public partial class PasswordPromptWindow : Window
{
    public string Password => PasswordInput.Password;

    public PasswordPromptWindow(string title, string hint)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        HintText.Text = hint;
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            ErrorText.Text = "请输入密码";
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
