/*
 * Admin page for backing up the local database to a folder, restoring it from a chosen file, and
 * wiping local business data. Each button hands its work to Session.Admin and puts the returned
 * message in MessageText through Show, coloured by whether it succeeded. Restore asks for one
 * confirmation. Wipe needs a logged-in user, a yes/no confirmation, and the shop license mobile
 * plus the user's password.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using POS.Core;
using POS.Core.Models;
using POS.Data;
using MyShopPOS.Ui;

namespace MyShopPOS.Pages.Admin;

public partial class BackupPage : UserControl
{
    public BackupPage()
    {
        InitializeComponent();
        DbText.Text = $"Database: {PosPaths.DatabaseFile}";
        // With no saved backup path the box starts at a fixed default folder. The folder typed
        // here is passed to Backup, which keeps it as the saved backup path.
        FolderBox.Text = string.IsNullOrWhiteSpace(Session.Config.BackupPath)
            ? @"D:\POS Backup"
            : Session.Config.BackupPath;
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var result = Session.Admin.Backup(FolderBox.Text);
        Show(result.Message, result.Success);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "SQLite database (*.db)|*.db|All files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so closing or cancelling the dialog (false or null)
        // stops here and only an explicit OK goes on.
        if (dialog.ShowDialog() != true) return;
        if (!Dialogs.Confirm("This replaces the current database. Continue?")) return;
        var result = Session.Admin.Restore(dialog.FileName);
        Show(result.Message, result.Success);
    }

    private void WipeLocal_Click(object sender, RoutedEventArgs e)
    {
        if (Session.CurrentUser is null)
        {
            Dialogs.Warn("Login required.");
            return;
        }

        if (!Dialogs.Confirm(
                "Delete ALL local business data on this PC?\n\n" +
                "Sales, stock, items, customers, and accounts will be removed. This cannot be undone."))
        {
            return;
        }

        // A second check after the yes/no question; a null result means the prompt was cancelled,
        // and nothing is deleted.
        var confirm = AdminConfirmDialog.Prompt(
            Window.GetWindow(this),
            "Confirm delete local data",
            "Enter the shop license mobile (admin) and your login password to continue.");
        if (confirm is null) return;

        var result = Session.Admin.WipeLocalDatabase(Session.CurrentUser, confirm.LicenseMobile, confirm.Password);
        Show(result.Message, result.Success);
        // Settings are refreshed only after a successful wipe; on failure the session is left as
        // it was.
        if (result.Success)
        {
            Session.RefreshSettings();
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        // These are the same two colours CloudSyncPage uses for its messages: teal for success,
        // red for failure.
        MessageText.Foreground = new SolidColorBrush(ok
            ? Color.FromRgb(15, 118, 110)
            : Color.FromRgb(185, 28, 28));
    }
}
