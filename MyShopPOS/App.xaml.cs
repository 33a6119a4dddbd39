using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using MyShopPOS.Ui;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data;
using POS.Data.Services;

namespace MyShopPOS;

public partial class App : Application
{
    private PosLanServerHost? _lanServer;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ShutdownMode stays OnExplicitShutdown (App.xaml) until the main window exists, so
        // closing the login dialog does not end the app by itself.
        var provider = new ServiceCollection().AddPosData().BuildServiceProvider();
        provider.InitializeDatabase();
        Session.Services = provider;
        Session.RefreshSettings();

        // A counter PC activates through the shop server on the LAN, never the cloud license server.
        var counter = Session.Config.SystemMode == SystemMode.Counter;
        LicenseServerClient.BlockCloudLicenseCalls = counter;

        Session.Setup.RefreshLicenseClock();
        if (!Session.Setup.IsLicenseActive())
        {
            MessageBox.Show("The license on this PC is not active or has expired. Activate it, then start MyShopPOS again.",
                "MyShopPOS", MessageBoxButton.OK, MessageBoxImage.Stop);
            Shutdown();
            return;
        }

        if (counter)
        {
            Session.Setup.EnsureCounterForThisPc();
        }
        else
        {
            // Shop server or single PC: serve the counters on the LAN.
            _lanServer = provider.GetRequiredService<PosLanServerHost>();
            _lanServer.Start(Session.Config.ApiPort);
        }

        var user = Login();
        if (user is null)
        {
            Shutdown();
            return;
        }

        Session.CurrentUser = user;
        Session.Setup.NoteDailyLogin(user.UserName);

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lanServer?.Stop();
        base.OnExit(e);
    }

    /// <summary>Asks until the login succeeds; null when cancelled.</summary>
    private static User? Login()
    {
        while (true)
        {
            var entered = AdminConfirmDialog.Prompt(null, "MyShopPOS login",
                "Enter your mobile (login ID) and password.");
            if (entered is null) return null;

            var user = Session.Setup.Login(entered.LicenseMobile, entered.Password);
            if (user is not null) return user;
            Dialogs.Warn("Wrong mobile or password.");
        }
    }
}
