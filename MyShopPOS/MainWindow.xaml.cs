using System.Windows;
using System.Windows.Threading;

namespace MyShopPOS;

public partial class MainWindow : Window
{
    private static MainWindow? _open;
    private readonly DispatcherTimer _cloudTimer = new();
    // EInvoiceService.RunScheduleIfDue is "called on a timer" and decides itself whether an upload
    // is due (Immediate / every 4 hours / end of day after 23:00 / weekly), so a short tick is enough.
    private readonly DispatcherTimer _eInvoiceTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    public MainWindow()
    {
        InitializeComponent();
        _open = this;

        // A fresh configuration per tick, so settings saved or switched off since the last tick count.
        _cloudTimer.Tick += (_, _) => Session.CloudSync.TryAutoUpload(Session.Setup.GetConfiguration());
        _eInvoiceTimer.Tick += (_, _) => Session.EInvoice.RunScheduleIfDue();
        _eInvoiceTimer.Start();
        RequestCloudSyncTimerRefresh();

        Closed += (_, _) =>
        {
            _cloudTimer.Stop();
            _eInvoiceTimer.Stop();
            _open = null;
        };
    }

    /// <summary>Re-reads the configuration and restarts (or stops) the automatic cloud upload.</summary>
    public static void RequestCloudSyncTimerRefresh()
    {
        if (_open is null) return;
        Session.RefreshSettings();
        var timer = _open._cloudTimer;
        timer.Stop();
        if (!Session.Config.CloudAutoUploadEnabled) return;
        timer.Interval = TimeSpan.FromMinutes(Session.Config.CloudAutoUploadIntervalMinutes);
        timer.Start();
    }
}
