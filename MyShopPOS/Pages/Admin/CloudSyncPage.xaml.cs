/*
 * Admin page that shows whether cloud sync is enabled for the shop license and lets a user upload
 * local data, restore from the cloud copy, and set up timed auto upload. The constructor fills the
 * auto-upload controls from Session.Config and then calls RefreshStatus, which asks the server for
 * the online-sync state before reading the config. Upload and restore send the password typed on
 * the page to Session.CloudSync. On success they clear that box and refresh the status, so the
 * last-upload and last-restore times update. Saving auto upload stores the settings and then asks
 * MainWindow to refresh its cloud sync timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using POS.Core;
using POS.Core.Models;
using MyShopPOS.Ui;

namespace MyShopPOS.Pages.Admin;

public partial class CloudSyncPage : UserControl
{
    public CloudSyncPage()
    {
        InitializeComponent();
        LoadAutoSettings();
        RefreshStatus();
    }

    private void LoadAutoSettings()
    {
        AutoUploadBox.IsChecked = Session.Config.CloudAutoUploadEnabled;
        // With no saved auto-upload user, the box shows the logged-in user's name, or stays empty
        // when nobody is logged in. A saved name is shown trimmed.
        AutoUserBox.Text = string.IsNullOrWhiteSpace(Session.Config.CloudAutoUploadUserName)
            ? Session.CurrentUser?.UserName ?? ""
            : Session.Config.CloudAutoUploadUserName!.Trim();

        // Each interval item holds its minute count as a string in Tag. For example, a saved value
        // of 30 selects the item tagged "30". If no tag matches, SelectedIndex is not changed.
        var minutes = Session.Config.CloudAutoUploadIntervalMinutes;
        for (int i = 0; i < IntervalBox.Items.Count; i++)
        {
            if (IntervalBox.Items[i] is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out var value)
                && value == minutes)
            {
                IntervalBox.SelectedIndex = i;
                break;
            }
        }
    }

    private void RefreshStatus()
    {
        // force: true is passed on every status refresh, and settings are reloaded right after so
        // the Session.Config values read below are current.
        Session.Setup.RefreshOnlineSyncFromServer(force: true);
        Session.RefreshSettings();

        if (Session.Config.LicenseOnlineSyncEnabled)
        {
            OnlineSyncText.Text = "Mode: ONLINE — upload/restore enabled for this shop.";
            OnlineSyncText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        }
        else
        {
            OnlineSyncText.Text = "Mode: OFFLINE — not available until license admin enables Online POS sync.";
            OnlineSyncText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        }

        // A missing license mobile replaces the mode text but keeps the colour chosen above.
        if (string.IsNullOrWhiteSpace(Session.Config.LicenseMobile))
        {
            OnlineSyncText.Text = "Activate license first.";
        }

        LicenseMobileText.Text = $"License mobile: {Session.Config.LicenseMobile ?? "—"}";
        LastUploadText.Text = Session.Config.CloudLastUploadAt.HasValue
            ? $"Last upload (UTC): {Session.Config.CloudLastUploadAt:yyyy-MM-dd HH:mm}"
            : "Last upload: never";
        LastRestoreText.Text = Session.Config.CloudLastRestoreAt.HasValue
            ? $"Last restore (UTC): {Session.Config.CloudLastRestoreAt:yyyy-MM-dd HH:mm}"
            : "Last restore: never";
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (Session.CurrentUser is null)
        {
            ShowMsg(MessageText, "Login required.", false);
            return;
        }

        var password = UploadPasswordBox.Password;
        // IsChecked is a nullable bool, so only a checked box requests a forced re-upload.
        var force = ForceReuploadBox.IsChecked == true;
        var result = Session.CloudSync.Upload(password, Session.CurrentUser, Session.Config, force);
        ShowMsg(MessageText, result.Message, result.Success);
        if (result.Success)
        {
            UploadPasswordBox.Clear();
            Session.RefreshSettings();
            RefreshStatus();
        }
    }

    private void SaveAuto_Click(object sender, RoutedEventArgs e)
    {
        var enabled = AutoUploadBox.IsChecked == true;
        // 15 minutes is used when no item is selected or the selected item has no string tag.
        var minutes = 15;
        if (IntervalBox.SelectedItem is ComboBoxItem item
            && item.Tag is string tag)
        {
            int.TryParse(tag, out minutes);
        }

        // A saved auto-upload user takes precedence over the logged-in user. The text in
        // AutoUserBox is used only when neither exists, so an edit to the box is ignored once a
        // name is saved.
        var userToSave = Session.Config.CloudAutoUploadUserName?.Trim();
        if (string.IsNullOrWhiteSpace(userToSave))
        {
            userToSave = Session.CurrentUser?.UserName?.Trim() ?? AutoUserBox.Text.Trim();
        }

        if (string.IsNullOrWhiteSpace(userToSave))
        {
            ShowMsg(AutoMessageText, "Login as Admin to set auto upload user.", false);
            return;
        }

        // The box is updated so it shows the user name that is actually saved.
        AutoUserBox.Text = userToSave;

        var result = Session.CloudSync.SaveAutoUpload(
            enabled,
            minutes,
            userToSave,
            string.IsNullOrWhiteSpace(AutoPasswordBox.Password) ? null : AutoPasswordBox.Password);
        ShowMsg(AutoMessageText, result.Message, result.Success);
        if (result.Success)
        {
            AutoPasswordBox.Clear();
            Session.RefreshSettings();
            // The timer refresh is requested only after the new enabled flag and interval have
            // been stored.
            MainWindow.RequestCloudSyncTimerRefresh();
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Restore checks no login. It passes only the password and config, and the confirmation is
        // the only gate before local data is replaced.
        if (!Dialogs.Confirm("Download from cloud?\n\nLocal data on this PC will be replaced with the cloud copy."))
        {
            return;
        }

        var password = RestorePasswordBox.Password;
        var result = Session.CloudSync.Restore(password, Session.Config);
        ShowMsg(MessageText, result.Message, result.Success);
        if (result.Success)
        {
            RestorePasswordBox.Clear();
            Session.RefreshSettings();
            RefreshStatus();
        }
    }

    private static void ShowMsg(TextBlock target, string message, bool success)
    {
        target.Text = message;
        target.Foreground = new SolidColorBrush(success
            ? Color.FromRgb(15, 118, 110)
            : Color.FromRgb(185, 28, 28));
    }
}
