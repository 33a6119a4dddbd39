using System.Windows;

namespace MyShopPOS.Ui;

public partial class AdminConfirmDialog : Window
{
    public AdminConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>Asks for a mobile and a password; null when cancelled.</summary>
    public static AdminConfirmResult? Prompt(Window? owner, string title, string message)
    {
        var dialog = new AdminConfirmDialog { Owner = owner, Title = title };
        dialog.MessageText.Text = message;
        if (dialog.ShowDialog() != true) return null;
        return new AdminConfirmResult
        {
            LicenseMobile = dialog.MobileBox.Text.Trim(),
            Password = dialog.PasswordInput.Password
        };
    }

    // Cancel needs no handler: IsCancel closes the dialog with a false result.
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

public sealed class AdminConfirmResult
{
    public string LicenseMobile { get; set; } = "";
    public string Password { get; set; } = "";
}
