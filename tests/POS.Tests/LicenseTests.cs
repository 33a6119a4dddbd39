/*
 * Exercises the licence calls of SetupService while StubServer answers with its refusal, or is not
 * running at all. Each test then checks what the stored configuration keeps. Two helpers write an
 * activated licence straight into the configuration and add an owner user, so tests can start from
 * a shop licensed earlier. The tests show the split the code keeps: an unreachable server leaves a
 * stored licence active, while a refusal blocks it. Local input checks fail before any server
 * call. The last test covers clearing an earlier shop's data when a licence is requested for
 * another mobile.
 */
using POS.Core.Entities;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>The licence calls against the stand-in, which always refuses.</summary>
public class LicenseTests
{
    private const string Mobile = "01711000000";
    /// <summary>
    /// The refusal text StubServer sends, compared with the messages SetupService passes on.
    /// </summary>
    private const string Refusal = PosStubs.LicenseServerStub.Refusal;

    /// <summary>Stores the fields a real activation stores; the licence server is never asked to pass it.</summary>
    internal static void StoreActivatedLicence(TestShop shop, string mobile = Mobile, bool onlineSync = false)
    {
        using var db = shop.Db();
        var c = db.Configurations.First();
        c.LicenseName = "Karim";
        c.LicenseMobile = mobile;
        c.LicenseKey = "KEY-1";
        c.LicenseActivatedOn = DateTime.Today;
        // Valid for 30 days from today, with today as the trusted date, so the stored dates alone
        // make the licence active.
        c.LicenseValidUntil = DateTime.Today.AddDays(30);
        c.LicenseTrustedDate = DateTime.Today;
        c.LicenseOnlineSyncEnabled = onlineSync;
        db.SaveChanges();
    }

    internal static void AddOwner(TestShop shop, string password, string mobile = Mobile)
    {
        var admin = shop.Get<AdminService>();
        // The owner gets the Admin role, looked up by name among the seeded roles.
        var role = admin.Roles().First(r => r.RoleName == "Admin").RoleId;
        Assert.True(admin.SaveUser(new User { FullName = "Karim", Mobile = mobile, RoleId = role, IsOwner = true }, password).Success);
    }

    [Fact]
    public void LicenceCalls_SeeTheRefusal_AndLeaveTheLicenceInactive()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();

        // Blank input is rejected locally before any server call; a single space counts as blank.
        Assert.Equal("Enter customer name.", setup.RequestLicense(" ", Mobile).Message);
        Assert.Equal("Enter mobile number.", setup.ActivateLicense("Karim", "").Message);
        var request = setup.RequestLicense("Karim", Mobile);
        Assert.Equal((false, Refusal), (request.Success, request.Message));
        // A refused request stores nothing, not even the mobile.
        Assert.Null(setup.GetConfiguration().LicenseMobile);
        Assert.Equal(Refusal, setup.ActivateLicense("Karim", Mobile).Message);
        Assert.Equal(Refusal, setup.ActivateLicense("Karim", Mobile, "KEY-1").Message);
        Assert.Null(setup.GetConfiguration().LicenseKey);
        Assert.False(setup.IsLicenseActive());
        // Without a stored licence there is nothing to check remotely.
        Assert.False(setup.NeedsRemoteLicenseCheck());

        // A shop that was activated earlier: active on its stored dates until the server is asked.
        StoreActivatedLicence(shop, onlineSync: true);
        AddOwner(shop, "owner-pw");
        Assert.True(setup.IsLicenseActive());
        Assert.True(setup.NeedsRemoteLicenseCheck());

        // The refresh reaches the server, which refuses. The licence is marked blocked and the
        // check time recorded, but the expiry stays as stored.
        setup.RefreshLicenseClock();
        var cfg = setup.GetConfiguration();
        Assert.True(cfg.LicenseCloudBlocked);
        Assert.NotNull(cfg.LicenseLastOnlineCheck);
        Assert.Equal(DateTime.Today.AddDays(30), cfg.LicenseValidUntil);
        Assert.False(setup.IsLicenseActive());
        Assert.True(setup.NeedsRemoteLicenseCheck());

        setup.NoteDailyLogin(Mobile);
        // A refused daily login ping is not recorded.
        Assert.Null(setup.GetConfiguration().LicenseLastLoginPing);

        var reset = setup.OwnerPasswordReset("request");
        // Reached is true because the server answered, even though it refused.
        Assert.Equal((true, false, Refusal), (reset.Reached, reset.Success, reset.Message));
        // The four-character minimum is checked locally; "abc" has three.
        Assert.Equal("Password must have at least 4 characters.", setup.CompleteOwnerPasswordReset("abc").Message);
        Assert.Equal(Refusal, setup.CompleteOwnerPasswordReset("new-pw").Message);
        // The refused reset leaves the old password working and no reset pending.
        Assert.NotNull(setup.Login(Mobile, "owner-pw"));
        Assert.False(setup.GetConfiguration().LicensePasswordResetPending);

        setup.RefreshOnlineSyncFromServer(force: true);
        // A forced refresh that is refused switches online sync off.
        Assert.False(setup.GetConfiguration().LicenseOnlineSyncEnabled);
    }

    [Fact]
    public void UnreachableServer_KeepsTheStoredLicence_WhileARefusalBlocksIt()
    {
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();
        StoreActivatedLicence(shop, onlineSync: true);
        AddOwner(shop, "owner-pw");
        using (var db = shop.Db())
        {
            // Setting the trusted date three days back lets the test see it advance to today when
            // the refresh runs offline.
            db.Configurations.First().LicenseTrustedDate = DateTime.Today.AddDays(-3);
            db.SaveChanges();
        }

        using (new StubServer(running: false))
        {
            // An unreachable server gives its own message, different from the refusal.
            Assert.StartsWith("Cannot reach license server (http://127.0.0.1:", setup.ActivateLicense("Karim", Mobile).Message);
            Assert.Equal("Cannot reach the license server. Internet is needed to reset the password.",
                setup.CompleteOwnerPasswordReset("new-pw").Message);
            setup.RefreshLicenseClock();
            // A forced sync refresh that cannot reach the server leaves online sync enabled.
            setup.RefreshOnlineSyncFromServer(force: true);
            var cfg = setup.GetConfiguration();
            // Offline: the trusted date moves up to the PC's date, nothing is blocked, no online check is recorded.
            Assert.Equal((DateTime.Today, false, false), (cfg.LicenseTrustedDate, cfg.LicenseCloudBlocked, cfg.LicenseLastOnlineCheck.HasValue));
            Assert.True(cfg.LicenseOnlineSyncEnabled);
            Assert.True(setup.IsLicenseActive());
        }

        using (new StubServer())
        {
            // The stand-in's Date header is the internet date; no remote verify asked for.
            setup.RefreshLicenseClock(verifyRemote: false);
            var cfg = setup.GetConfiguration();
            Assert.Equal((false, true), (cfg.LicenseCloudBlocked, cfg.LicenseLastOnlineCheck.HasValue));
            Assert.True(setup.IsLicenseActive());
            // The full refresh then asks the server, gets the refusal and blocks the licence.
            setup.RefreshLicenseClock();
            Assert.True(setup.GetConfiguration().LicenseCloudBlocked);
            Assert.False(setup.IsLicenseActive());
        }
    }

    [Fact]
    public void NewShopWipe_AsksFirst_ThenClearsThePreviousShop()
    {
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();
        StoreActivatedLicence(shop);
        AddOwner(shop, "owner-pw");
        Assert.True(shop.Get<AdminService>().SaveUser(new User { FullName = "Cashier", Mobile = "01900000001" }, "cash").Success);
        // Users alone do not count as business data, so a different mobile needs no wipe yet.
        Assert.False(setup.NeedsNewShopWipe("01811000000")); // no business data yet
        Assert.True(shop.Get<CatalogService>().SaveItem(new Item { ItemCode = "I1", ItemName = "Rice", BuyPrice = 50, SalePrice = 60 }).Success);

        Assert.True(setup.NeedsNewShopWipe("01811000000"));
        // The same mobile written with a dash counts as this shop, so the comparison ignores the
        // dash.
        Assert.False(setup.NeedsNewShopWipe("01711-000000"));
        // A three-digit entry does not call for a wipe either.
        Assert.False(setup.NeedsNewShopWipe("018"));

        // Refused before the licence server is asked.
        using (new StubServer(running: false))
            Assert.StartsWith("This PC already has data for shop mobile 01711000000.", setup.RequestLicense("Rahim", "01811000000").Message);
        // Without confirmation nothing is removed, and the item count stays at 1.
        Assert.False(setup.WipeForNewShopLicense("01811000000", confirmed: false).Success);
        using (var db = shop.Db())
            Assert.Equal(1, db.Items.Count());

        var wipe = setup.WipeForNewShopLicense("01811000000", confirmed: true);
        Assert.Equal((true, "Previous shop data on this PC was cleared."), (wipe.Success, wipe.Message));
        using (var db = shop.Db())
        {
            // The item and the cashier are gone; one user and one counter remain.
            Assert.Equal((0, 1, 1), (db.Items.Count(), db.Users.Count(), db.Counters.Count()));
            // The one remaining user is the owner.
            Assert.True(db.Users.Single().IsOwner);
            Assert.True(db.TailorCategories.Any());
            var cfg = db.Configurations.First();
            // The licence key, expiry and shop-setup flag are cleared, so the PC goes through
            // setup again.
            Assert.Equal((null, null, false), (cfg.LicenseKey, cfg.LicenseValidUntil, cfg.ShopSetupDone));
        }
        Assert.False(setup.IsLicenseActive());
        // With the data gone, the other mobile no longer needs a wipe.
        Assert.False(setup.NeedsNewShopWipe("01811000000"));
    }
}
