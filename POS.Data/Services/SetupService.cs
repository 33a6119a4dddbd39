/*
 * Keeps the single configuration row and company row up to date, and drives license activation and
 * checks, the counter PC's LAN catalog pull, first-time setup, shop settings and user sign-in.
 * Every method opens its own short-lived context from the factory and disposes it, so no tracked
 * entity outlives a call. Most methods read the first Configurations row with First, so they throw
 * if that row is absent. RequestLicense or ActivateLicense feed FinishLicenseActivation, which
 * writes the license fields that RefreshLicenseClock, IsLicenseActive and NeedsRemoteLicenseCheck
 * later read. Counter-mode PCs are turned away from the license-server calls and take their data
 * from the server PC over the LAN instead.
 */
using System;
using POS.Core.Entities;
using POS.Core.Enums;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using POS.Core.Licensing;
using POS.Core.Models;
using POS.Core.Security;

namespace POS.Data.Services;

/// <summary>
/// Sealed service with no per-call state beyond the context factory. The one static HttpClient is
/// shared by every instance.
/// </summary>
public sealed class SetupService
{
    /// <summary>
    /// Source of a fresh PosDbContext for each operation. Read-only paths use AsNoTracking, and
    /// write paths load tracked rows and call SaveChanges on the same context.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    /// <summary>
    /// Built once for the process and reused for every catalog pull, rather than creating a client
    /// per request.
    /// </summary>
    private static readonly HttpClient CounterLanCatalogHttp = CreateCounterLanHttp();

    public SetupService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>
    /// Returns a no-tracking snapshot, so edits to the returned object are not saved by any later
    /// SaveChanges.
    /// </summary>
    public AppConfiguration GetConfiguration()
    {
        using var db = _factory.CreateDbContext();
        return db.Configurations.AsNoTracking().First();
    }

    /// <summary>
    /// Same pattern as GetConfiguration: an untracked first Company row, and it throws when the
    /// table is empty.
    /// </summary>
    public Company GetCompany()
    {
        using var db = _factory.CreateDbContext();
        return db.Companies.AsNoTracking().First();
    }

    /// <summary>
    /// Disables the proxy so requests to a LAN address go straight to the server PC. The 45-second
    /// timeout bounds each catalog request made through this client.
    /// </summary>
    private static HttpClient CreateCounterLanHttp()
    {
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
    }

    /// <summary>LAN port the server POS listens on.</summary>
    private const int CounterLanPort = 5050;

    /// <summary>Counter only — load catalog from server now.</summary>
    public ServiceResult PullLanCatalogForCounter()
    {
        // Reads a snapshot, and only a PC saved in Counter mode may pull.
        var config = GetConfiguration();
        if (config.SystemMode != SystemMode.Counter)
            return ServiceResult.Fail("Only Counter PC can pull catalog from the LAN server.");

        // A null or blank server IP ends the pull before any network work.
        var ip = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(ip))
            return ServiceResult.Fail("Server IP missing.");

        // Holds the most recent failure text. Ports skipped by the TCP probe do not set it, so
        // when nothing answers the generic message at the end is used.
        string? lastError = null;
        // Ports are tried in the order CounterLanPorts yields them. The first port that returns a
        // success status ends the loop.
        foreach (var port in CounterLanPorts(config))
        {
            // A short TCP connect probe (2.5 s) weeds out closed ports before spending up to the
            // 45-second HTTP timeout on them.
            if (!ServerReachability.CanConnect(ip, port, timeoutMs: 2500))
                continue;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{ip}:{port}/api/lan/sync/catalog");
                // Turns off the Expect: 100-continue header for this request.
                request.Headers.ExpectContinue = false;
                // Blocks the calling thread on the async send and read until the response arrives
                // or the client timeout fires.
                var response = CounterLanCatalogHttp.SendAsync(request).GetAwaiter().GetResult();
                var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status records the code and endpoint, then moves on to the
                    // next port.
                    lastError = $"HTTP {(int)response.StatusCode} from {ip}:{port}";
                    continue;
                }
                // The JSON is handed to LanSyncService on the first success, and its result is
                // returned as is. Even a failed apply ends the loop without trying other ports.
                return new LanSyncService(_factory).ApplyCatalogFromJson(json, config);
            }
            catch (Exception ex)
            {
                // Network and parsing exceptions are swallowed per port, keeping only the
                // innermost message for the final report.
                lastError = ex.GetBaseException().Message;
            }
        }

        // Reached only when no port produced a successful response.
        return ServiceResult.Fail(lastError
            ?? $"Cannot pull catalog from {ip}. Update server + counter build; server POS must be running.");
    }

    /// <summary>
    /// Yields the fixed LAN port first, then the saved ApiPort when it is in 1–65535 and differs
    /// from 5050, then 5000. For example, ApiPort 6000 gives 5050, 6000, 5000, while ApiPort 0 or
    /// 5050 gives 5050, 5000.
    /// </summary>
    private static IEnumerable<int> CounterLanPorts(AppConfiguration config)
    {
        yield return CounterLanPort;
        var savedPort = config.ApiPort;
        if (savedPort is >= 1 and <= 65535 && savedPort != CounterLanPort)
            yield return savedPort;
        yield return 5000;
    }

    /// <summary>How often we ask the license server about online sync (every 5 minutes).</summary>
    private static readonly TimeSpan OnlineSyncPollInterval = TimeSpan.FromMinutes(5);

    /// <summary>Asks the license server whether online POS sync is on — only after <see cref="OnlineSyncPollInterval"/> elapses.</summary>
    public void RefreshOnlineSyncFromServer(bool force = false)
    {
        // Uses a tracked context because the sync flags may be changed and saved below.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        // Counter PCs return without touching any flag.
        if (config.SystemMode == SystemMode.Counter)
            return;

        // No mobile/license yet → no online sync.
        if (string.IsNullOrWhiteSpace(config.LicenseMobile))
        {
            // Writes only when a flag is actually on, so repeated calls without a license do not
            // save each time.
            if (config.LicenseOnlineSyncEnabled || config.CloudAutoUploadEnabled)
            {
                config.LicenseOnlineSyncEnabled = false;
                config.CloudAutoUploadEnabled = false;
                db.SaveChanges();
            }
            return;
        }

        // Throttle: skip if we checked the license server recently.
        if (!force && config.LicenseOnlineSyncCheckedAt.HasValue
            && DateTime.UtcNow - config.LicenseOnlineSyncCheckedAt.Value < OnlineSyncPollInterval)
            return;

        // Status is keyed by the trimmed license mobile and this device's MAC.
        var remote = LicenseServerClient.Status(config.LicenseMobile!.Trim(), DeviceIdentity.Mac());
        // The timestamp is set before the reachability test, so a failed attempt also starts a new
        // 5-minute window unless the caller passes force.
        config.LicenseOnlineSyncCheckedAt = DateTime.UtcNow;
        // When the server is unreachable, the existing sync flags are kept and only the check time
        // is saved.
        if (!remote.Reached)
        {
            db.SaveChanges();
            return;
        }

        // The local flag mirrors the server, and location fields are copied when the reply carries
        // them.
        config.LicenseOnlineSyncEnabled = remote.OnlineSyncEnabled;
        ApplyLocationFromApi(config, remote);
        // Auto-upload cannot stay on once the server reports online sync as off.
        if (!remote.OnlineSyncEnabled && config.CloudAutoUploadEnabled)
            config.CloudAutoUploadEnabled = false;
        db.SaveChanges();
    }

    /// <summary>Did the initial configuration run?</summary>
    public bool IsInitialized()
    {
        // FirstOrDefault on the bool projection yields false when there is no configuration row,
        // instead of throwing.
        using var db = _factory.CreateDbContext();
        return db.Configurations.AsNoTracking().Select(x => x.Initialized).FirstOrDefault();
    }

    /// <summary>Has the first-time shop setup been completed?</summary>
    public bool IsShopSetupDone()
    {
        // Same as IsInitialized: a missing row reads as not done.
        using var db = _factory.CreateDbContext();
        return db.Configurations.AsNoTracking().Select(x => x.ShopSetupDone).FirstOrDefault();
    }

    /// <summary>
    /// A counter decides from local fields only. Other modes accept a locally valid, unblocked
    /// license, and otherwise ask the license server.
    /// </summary>
    public bool IsLicenseActive()
    {
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        // A counter needs both mobile and key. With no ValidUntil date it counts as active, and
        // with one it uses the same local date and usage check as the server.
        if (config.SystemMode == SystemMode.Counter)
        {
            if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
                return false;
            if (!config.LicenseValidUntil.HasValue)
                return true;
            return LicenseKeyService.IsLicenseActive(config.LicenseValidUntil, config.LicenseUsageDays, config.LicenseTrustedDate);
        }
        // Local validity plus the absence of a cloud block answers true without any network call.
        if (LicenseKeyService.IsLicenseActive(config.LicenseValidUntil, config.LicenseUsageDays, config.LicenseTrustedDate)
            && !config.LicenseCloudBlocked)
            return true;

        // Online fallback. The verify result is not stored here, so each call repeats the request
        // while the local check keeps failing.
        if (!string.IsNullOrWhiteSpace(config.LicenseMobile) && !string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            var remote = LicenseServerClient.Verify(
                config.LicenseMobile,
                config.LicenseKey,
                DeviceIdentity.Mac(),
                config.SystemMode.ToString(),
                config.LicenseLocationCode,
                config.LicenseLocationName);
            // When the server answers, its verdict decides. An unreachable server falls through to
            // false.
            if (remote.Reached)
                return remote.Success;
        }

        return false;
    }

    /// <summary>True when this PC must re-check the license server (renew / block not cached locally).</summary>
    public bool NeedsRemoteLicenseCheck()
    {
        // Says whether the license server should be asked again; it makes no network call itself.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        // Counters are never sent to the license server by this check.
        if (config.SystemMode == SystemMode.Counter)
            return false;
        // Without mobile and key there is nothing to verify with, so false.
        if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
            return false;
        // A cloud block or a locally expired license always asks for a recheck.
        if (config.LicenseCloudBlocked || !LicenseKeyService.IsLicenseActive(
                config.LicenseValidUntil, config.LicenseUsageDays, config.LicenseTrustedDate))
            return true;
        // No recorded online check means a recheck is due. Otherwise it is due at 20 hours: a
        // check at 10:00 UTC is due again from 06:00 UTC the next day.
        if (!config.LicenseLastOnlineCheck.HasValue)
            return true;
        // Verify with the server again after 20 hours.
        return DateTime.UtcNow - config.LicenseLastOnlineCheck.Value >= TimeSpan.FromHours(20);
    }

    /// <summary>Report a daily login to the license server, once per day per license.</summary>
    public void NoteDailyLogin(string userName)
    {
        // Values are copied out so the context is disposed before the network call.
        string mobile, key, code;
        using (var db = _factory.CreateDbContext())
        {
            var config = db.Configurations.AsNoTracking().First();
            if (config.SystemMode == SystemMode.Counter)
                return;
            if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
                return;
            // LastLoginPing is written with local DateTime.Now below, so comparing its date to
            // DateTime.Today keeps both sides in local time.
            if (config.LicenseLastLoginPing.HasValue && config.LicenseLastLoginPing.Value.Date == DateTime.Today)
                return;

            mobile = config.LicenseMobile!;
            key = config.LicenseKey!;
            code = config.LicenseLocationCode;
        }

        // Only a reached and successful ping marks the day as done.
        var result = LicenseServerClient.LoginPing(mobile, key, userName, code);
        if (!result.Reached || !result.Success)
            return; // try again on a later login; don't mark today as done

        // A second context is used for the write because the read context was already disposed.
        using var write = _factory.CreateDbContext();
        write.Configurations.First().LicenseLastLoginPing = DateTime.Now;
        write.SaveChanges();
    }

    /// <summary>Ask the license server to reset the owner password. action: request | status | complete.</summary>
    public LicenseServerClient.ApiResult OwnerPasswordReset(string action)
    {
        // The action string is passed through unchanged to the server. Counter mode and a missing
        // license fail locally without a call.
        string mobile, key, who;
        using (var db = _factory.CreateDbContext())
        {
            var config = db.Configurations.AsNoTracking().First();
            if (config.SystemMode == SystemMode.Counter)
                return LicenseServerClient.ApiResult.FailMsg("Counter PC: change the owner password on the server PC.");
            if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
                return LicenseServerClient.ApiResult.FailMsg("Activate the license first.");
            mobile = config.LicenseMobile!;
            key = config.LicenseKey!;

            // The display name is the owner's FullName, falling back to UserName, or an empty
            // string when no owner user exists.
            var owner = db.Users.AsNoTracking().FirstOrDefault(x => x.IsOwner);
            who = owner == null ? "" : (string.IsNullOrWhiteSpace(owner.FullName) ? owner.UserName : owner.FullName);
        }

        // Called after the read context is closed, so no database connection is held during the
        // request.
        var result = LicenseServerClient.PasswordReset(mobile, key, DeviceIdentity.Mac(), who, action);
        // The pending flag is written only on a reached, successful reply. Failures leave it as it
        // was.
        if (result != null && result.Reached && result.Success)
        {
            using var write = _factory.CreateDbContext();
            var c = write.Configurations.First();
            // True for status "requested" or "approved" and false for any other status, which
            // clears it after a completed reset.
            c.LicensePasswordResetPending = result.Status is "requested" or "approved";
            write.SaveChanges();
        }
        // The raw result goes back to the caller even when it failed or the server was
        // unreachable.
        return result;
    }

    /// <summary>Set a new owner password after the admin approved the reset. Done locally.</summary>
    public ServiceResult CompleteOwnerPasswordReset(string newPassword)
    {
        // A null password counts as empty, and the four-character minimum is checked after
        // trimming.
        var pw = (newPassword ?? "").Trim();
        if (pw.Length < 4)
            return ServiceResult.Fail("Password must have at least 4 characters.");

        // The server must confirm completion before anything local changes. An unreachable server
        // and a refusal give different messages.
        var result = OwnerPasswordReset("complete");
        if (!result.Reached)
            return ServiceResult.Fail("Cannot reach the license server. Internet is needed to reset the password.");
        if (!result.Success)
            return ServiceResult.Fail(result.Message ?? "Reset is not approved.");

        // A fresh tracked context, since the call above used and disposed its own.
        using var db = _factory.CreateDbContext();
        var owner = db.Users.FirstOrDefault(x => x.IsOwner);
        if (owner == null)
            return ServiceResult.Fail("Owner user not found.");
        // Both hash fields get the new password, so Login (PasswordHash) and LoginById
        // (LoginPassword first) accept it.
        owner.PasswordHash = PasswordHasher.Hash(pw);
        owner.LoginPassword = PasswordHasher.Hash(pw);
        // The owner is reactivated too, so an inactive owner can sign in after the reset.
        owner.IsActive = true;
        // Clears the pending flag in the same save as the password change.
        db.Configurations.First().LicensePasswordResetPending = false;
        db.SaveChanges();
        return ServiceResult.Ok("Password changed. Enter with the new password.");
    }

    /// <summary>Use the internet date when reachable so staff cannot roll back the PC clock.</summary>
    public void RefreshLicenseClock(bool checkOnline = true, bool verifyRemote = true)
    {
        // A tracked context, because the trusted date, usage counter and block flag may all
        // change.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        // No ValidUntil means no license has been activated, so nothing is tracked or saved.
        if (config.LicenseValidUntil == null)
            return;

        // A null result (offline or checkOnline false) takes the local-clock branch below.
        var onlineDate = checkOnline ? OnlineDateClient.TryGet() : null;
        var today = DateTime.Today;
        // The starting point is the stored trusted date, else the activation day, else today's
        // local date.
        var trustedDate = config.LicenseTrustedDate?.Date
            ?? config.LicenseActivatedOn?.Date
            ?? today;

        // The date only moves forward. With trusted date the 10th, an online date of the 12th sets
        // the 12th, an online date of the 9th keeps the 10th, and offline with the PC clock on the
        // 8th also keeps the 10th.
        if (onlineDate.HasValue)
        {
            // The trusted date only moves forward with the internet date.
            if (onlineDate.Value.Date > trustedDate)
                trustedDate = onlineDate.Value.Date;
            // The online-check time is recorded only when an internet date was actually obtained.
            config.LicenseLastOnlineCheck = DateTime.UtcNow;
        }
        else if (today > trustedDate)
        {
            // Offline: trust local date only moving forward, not older dates.
            trustedDate = today;
        }

        // Stored whether or not it moved.
        config.LicenseTrustedDate = trustedDate;

        // Remote verify runs only when the caller allows it, outside Counter mode, and with both
        // mobile and key present.
        if (verifyRemote
            && config.SystemMode != SystemMode.Counter
            && !string.IsNullOrWhiteSpace(config.LicenseMobile)
            && !string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            var remote = LicenseServerClient.Verify(
                config.LicenseMobile,
                config.LicenseKey,
                DeviceIdentity.Mac(),
                config.SystemMode.ToString(),
                config.LicenseLocationCode,
                config.LicenseLocationName);
            // On success the server's ValidUntil replaces the stored one either way. Usage days
            // restart at 1 only when the new date is later than the stored date or none was
            // stored.
            if (remote.Success && remote.ValidUntil.HasValue)
            {
                var until = remote.ValidUntil.Value.Date;
                if (!config.LicenseValidUntil.HasValue || until > config.LicenseValidUntil.Value.Date)
                {
                    // New validity from admin restarts the usage counter.
                    config.LicenseUsageDays = 1;
                    // Setting the last usage date to the trusted date here stops the block below
                    // from counting the same day again.
                    config.LicenseLastUsageDate = trustedDate;
                }
                config.LicenseValidUntil = until;
                config.LicenseCloudBlocked = false;
                config.LicenseLastOnlineCheck = DateTime.UtcNow;
            }
            else if (remote.Reached)
            {
                // A reached but unsuccessful verify marks the license blocked, which
                // IsLicenseActive checks. An unreachable server changes neither field.
                config.LicenseCloudBlocked = true;
                config.LicenseLastOnlineCheck = DateTime.UtcNow;
                if (remote.ValidUntil.HasValue)
                    config.LicenseValidUntil = remote.ValidUntil.Value.Date;
            }
        }

        // Usage days grow by one per new trusted day seen, not by the gap. Going from last usage
        // on the 10th to a trusted date of the 12th adds 1, not 2. The first run sets the count to
        // at least 1.
        if (config.LicenseLastUsageDate == null)
        {
            config.LicenseUsageDays = Math.Max(1, config.LicenseUsageDays);
            config.LicenseLastUsageDate = trustedDate;
        }
        else if (trustedDate > config.LicenseLastUsageDate.Value.Date)
        {
            config.LicenseUsageDays += 1;
            config.LicenseLastUsageDate = trustedDate;
        }

        // All clock, verify and usage changes are written in one save.
        db.SaveChanges();
    }

    public ServiceResult SaveInitialConfiguration(BusinessType businessType, StockMode stockMode,
        SystemMode systemMode, string? serverIp, string? counterName, string? country = null,
        string? locationCode = null, string? locationName = null)
    {
        using var db = _factory.CreateDbContext();
        // Reads the stored ApiPort for the probe. 0 (including when no row exists) or any value
        // outside 1–65535 falls back to 5050.
        var lanPort = db.Configurations.AsNoTracking().Select(c => c.ApiPort).FirstOrDefault();
        if (lanPort is < 1 or > 65535)
            lanPort = CounterLanPort;

        // Counter mode needs a server IP, defaults the location to MAIN, and must reach the server
        // port before anything is saved.
        if (systemMode == SystemMode.Counter)
        {
            if (string.IsNullOrWhiteSpace(serverIp))
                return ServiceResult.Fail("Enter server IP for counter mode.");
            if (string.IsNullOrWhiteSpace(locationCode))
                locationCode = "MAIN";

            var target = serverIp.Trim();
            // A failed probe returns before any configuration field is changed.
            if (!ServerReachability.CanConnect(target, lanPort, timeoutMs: 2500))
            {
                return ServiceResult.Fail(
                    $"Cannot reach server POS on {target}:{lanPort}. " +
                    "Ping only checks network — POS needs the server PC running MyShopPOS in Server or Single PC mode with LAN port open. " +
                    $"Allow Windows Firewall inbound TCP {lanPort} on the server PC.");
            }
        }

        // A tracked row for the setup write.
        var config = db.Configurations.First();
        config.BusinessType = businessType;
        config.StockMode = stockMode;
        config.SystemMode = systemMode;
        // ApiPort is overwritten with 5050 here whatever value was used for the probe above.
        config.ServerIp = serverIp?.Trim();
        // Always store the standard LAN port.
        config.ApiPort = CounterLanPort;
        config.CounterName = counterName?.Trim();
        // The location code is cleaned by NormalizeLocationCode. A blank name or code keeps the
        // stored value.
        if (!string.IsNullOrWhiteSpace(locationCode))
            config.LicenseLocationCode = NormalizeLocationCode(locationCode);
        if (!string.IsNullOrWhiteSpace(locationName))
            config.LicenseLocationName = locationName.Trim();
        // A country is accepted only when it appears in EInvoiceService.Countries. Otherwise the
        // stored country stays.
        if (!string.IsNullOrWhiteSpace(country) && EInvoiceService.Countries.Contains(country.Trim()))
            config.Country = country.Trim();

        // e-Invoice is Malaysia-only — keep it off for any other country.
        if (!EInvoiceService.IsMalaysia(config.Country))
            config.EInvoiceEnabled = false;
        // Initialized is set in the same save as the other setup fields.
        config.Initialized = true;
        db.SaveChanges();

        // For a counter, a fresh snapshot is read after the save and the catalog pulled. Sales and
        // purchase history are pulled only after a successful catalog pull, and their results are
        // not checked.
        if (systemMode == SystemMode.Counter)
        {
            var savedConfig = db.Configurations.AsNoTracking().First();
            var pull = LanSyncClient.PullCatalog(savedConfig, _factory);
            if (pull.Success)
            {
                LanSyncClient.PullSalesHistory(savedConfig, _factory);
                LanSyncClient.PullPurchaseHistory(savedConfig, _factory);
                return ServiceResult.Ok("Counter saved. " + pull.Message);
            }

            // A failed catalog pull still returns Ok, because the configuration itself was saved.
            return ServiceResult.Ok(
                "Counter saved, but catalog could not be loaded from server yet: "
                + pull.Message
                + " Open POS again or use Configuration → Sync from server when the server PC is running.");
        }

        // Pharmacy — load the medicine catalogue now so the setup is complete when
        // the user opens the app.
        if (businessType == BusinessType.Pharmacy || businessType == BusinessType.PharmacyGrocery)
        {
            // Passes true only while PharmacyCatalogSeeded is unset. The seed result changes only
            // the message, and the method returns Ok either way.
            var addNewPairs = !config.PharmacyCatalogSeeded;
            var seed = new CatalogService(_factory, new StockService(_factory)).SeedPharmacyCatalog(addNewPairs);
            return ServiceResult.Ok(seed.Success
                ? "Configuration saved. " + seed.Message
                : "Configuration saved. Pharmacy items were not loaded: " + seed.Message);
        }

        return ServiceResult.Ok("Configuration saved.");
    }

    /// <summary>
    /// Read-only delegate to ShopDataWipe.NeedsSwitch using an untracked configuration.
    /// </summary>
    public bool NeedsNewShopWipe(string newMobile)
    {
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        return ShopDataWipe.NeedsSwitch(db, config, newMobile);
    }

    /// <summary>
    /// Loads a tracked configuration so the wipe helper can run within this context.
    /// </summary>
    public ServiceResult WipeForNewShopLicense(string newMobile, bool confirmed)
    {
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        return TryApplyNewShopWipe(db, config, newMobile, confirmed);
    }

    /// <summary>
    /// Registers a license request for this device. A required local wipe must succeed before
    /// anything is sent.
    /// </summary>
    public ServiceResult RequestLicense(string name, string mobile, bool confirmNewShopWipe = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            return ServiceResult.Fail("Enter customer name.");
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("Enter mobile number.");
        // CurrentMode opens its own context and compares enum names as strings.
        if (CurrentMode() == SystemMode.Counter.ToString())
        {
            return ServiceResult.Fail(
                "Counter PC cannot request license online. Request / Activate on the server PC first.");
        }

        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        // The wipe commits in its own transaction, so it stays done even if the registration below
        // fails.
        var wipe = TryApplyNewShopWipe(db, config, mobile, confirmNewShopWipe);
        if (!wipe.Success)
            return wipe;

        // Sends trimmed name and mobile with this PC's MAC and mode name.
        var result = LicenseServerClient.Register(name.Trim(), mobile.Trim(), DeviceIdentity.Mac(), CurrentMode());
        if (!result.Success)
            return ServiceResult.Fail(result.Message ?? "Request failed.");

        // Name, mobile and MAC are stored only after the server accepts the request. No key is
        // stored at this step.
        config.LicenseName = name.Trim();
        config.LicenseMobile = mobile.Trim();
        config.LicenseDeviceMac = DeviceIdentity.Mac();
        db.SaveChanges();

        var sent = result.Message ?? "Request sent.";
        // TryApplyNewShopWipe returns an empty message when no wipe ran, so the length test adds
        // the wipe note only when data was cleared.
        return ServiceResult.Ok(wipe.Message.Length > 0 ? wipe.Message + " " + sent : sent);
    }

    /// <summary>Counter PC — ask server PC to create counter + sale on license server.</summary>
    public ServiceResult ActivateCounterLicense(string name, string mobile)
    {
        // Asks the server PC over the LAN to activate this counter, then records the license
        // locally.
        if (string.IsNullOrWhiteSpace(name))
            return ServiceResult.Fail("Enter customer name.");
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("Enter mobile number.");

        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        // The Counter mode must already be saved, since the LAN client works from this
        // configuration.
        if (config.SystemMode != SystemMode.Counter)
        {
            return ServiceResult.Fail(
                "System mode is not Counter. Save Counter mode in Configuration first.");
        }

        if (string.IsNullOrWhiteSpace(config.ServerIp))
        {
            return ServiceResult.Fail(
                "Server IP missing. Initial Configuration → Counter → enter server IP.");
        }

        var mac = DeviceIdentity.Mac();
        // The server PC receives this PC's MAC, counter name and location code along with the
        // customer details.
        var remote = LanLicenseClient.ActivateCounter(
            config,
            name.Trim(),
            mobile.Trim(),
            mac,
            config.CounterName,
            config.LicenseLocationCode);

        if (!remote.Success)
        {
            return ServiceResult.Fail(remote.Message
                ?? "Counter activate failed on server PC.");
        }

        // The key comes from the remote reply, or an empty string when it has none.
        return FinishLicenseActivation(db, config, name, mobile, mac, remote, remote.Key ?? "");
    }

    /// <summary>
    /// For callers that already hold a successful ApiResult. Name and mobile are not validated
    /// here.
    /// </summary>
    public ServiceResult CompleteLicenseActivation(
        string name,
        string mobile,
        string mac,
        LicenseServerClient.ApiResult remote)
    {
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        return FinishLicenseActivation(db, config, name, mobile, mac, remote, remote.Key ?? "");
    }

    /// <summary>
    /// Activates a server or single PC, fetching the key from the license server when none is
    /// given.
    /// </summary>
    public ServiceResult ActivateLicense(string name, string mobile, string? key = null, bool confirmNewShopWipe = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            return ServiceResult.Fail("Enter customer name.");
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("Enter mobile number.");

        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        // Counters are redirected. That method opens its own context while this one stays open,
        // unused.
        if (config.SystemMode == SystemMode.Counter)
        {
            return ActivateCounterLicense(name, mobile);
        }

        // Any needed wipe runs before the key lookup and verify.
        var wipe = TryApplyNewShopWipe(db, config, mobile, confirmNewShopWipe);
        if (!wipe.Success)
            return wipe;

        var mac = DeviceIdentity.Mac();
        // With no key, the license server's status for this mobile and MAC supplies it.
        var useKey = (key ?? "").Trim();
        if (useKey.Length == 0)
        {
            var status = LicenseServerClient.Status(mobile.Trim(), mac);
            if (!status.Reached)
                return ServiceResult.Fail(status.Message ?? "Cannot reach license server.");
            // The "pending" status is matched case-insensitively and gets its own message.
            if (string.Equals(status.Status, "pending", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceResult.Fail("Waiting for admin approve. After Approve, click Activate.");
            }
            if (string.IsNullOrWhiteSpace(status.Key))
            {
                return ServiceResult.Fail(status.Message ?? "Not approved yet. Ask admin to click Approve.");
            }
            // The non-blank key from the status reply is used for the verify.
            useKey = status.Key!;
        }

        // Verify sends the current mode and stored location so the server can check them.
        var remote = LicenseServerClient.Verify(
            mobile.Trim(),
            useKey,
            mac,
            CurrentMode(),
            config.LicenseLocationCode,
            config.LicenseLocationName);
        if (!remote.Success)
            return ServiceResult.Fail(remote.Message ?? "Activate failed.");

        // The wipe note is added only to a successful activation with a non-empty wipe message.
        var activateResult = FinishLicenseActivation(db, config, name, mobile, mac, remote, useKey);
        if (activateResult.Success && wipe.Message.Length > 0)
            return ServiceResult.Ok(wipe.Message + " " + activateResult.Message);
        return activateResult;
    }

    /// <summary>
    /// Different mobile on a PC that already has shop data → wipe after local confirmation.
    /// </summary>
    private static ServiceResult TryApplyNewShopWipe(
        PosDbContext db,
        AppConfiguration config,
        string newMobile,
        bool confirmed)
    {
        // Ok("") means no switch was needed. Callers test the message length to tell this apart
        // from a real wipe.
        if (!ShopDataWipe.NeedsSwitch(db, config, newMobile))
            return ServiceResult.Ok("");

        // Shown in the refusal message; falls back to a fixed phrase when no mobile is stored.
        var previousMobile = config.LicenseMobile?.Trim() ?? "previous shop";
        // Without confirmation, nothing is deleted and the caller gets the explanation.
        if (!confirmed)
        {
            return ServiceResult.Fail(
                "This PC already has data for shop mobile " + previousMobile + ". "
                + "To register a different mobile you must start a new shop — all local sales, items, stock and customers will be deleted. "
                + "Try again and confirm when asked, or use Admin → Backup before switching.");
        }

        // The wipe and its save commit together. Any exception rolls back and reports the
        // innermost message.
        using var tx = db.Database.BeginTransaction();
        try
        {
            ShopDataWipe.WipeForNewShopLicense(db);
            db.SaveChanges();
            tx.Commit();
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return ServiceResult.Fail("Could not clear previous shop data: " + ex.GetBaseException().Message);
        }

        return ServiceResult.Ok("Previous shop data on this PC was cleared.");
    }

    private ServiceResult FinishLicenseActivation(
        PosDbContext db,
        AppConfiguration config,
        string name,
        string mobile,
        string mac,
        LicenseServerClient.ApiResult remote,
        string useKey)
    {
        // Uses the local date for activation, usage and trusted dates, and UTC for the
        // online-check time.
        var today = DateTime.Today;
        config.LicenseName = name.Trim();
        config.LicenseMobile = mobile.Trim();
        // A key in the remote reply takes precedence over the key passed in.
        config.LicenseKey = remote.Key ?? useKey;
        config.LicenseActivatedOn = DateTime.Today;
        // Without a server date, validity is 30 days from today.
        config.LicenseValidUntil = remote.ValidUntil?.Date ?? DateTime.Today.AddDays(30);
        // Resets usage counting for the new license, matching what RefreshLicenseClock expects.
        config.LicenseUsageDays = 1;
        config.LicenseLastUsageDate = today;
        config.LicenseTrustedDate = today;
        config.LicenseLastOnlineCheck = DateTime.UtcNow;
        config.LicenseDeviceMac = mac;
        config.LicenseCloudBlocked = false;
        // Location comes from the activation reply here and may be overwritten by the status reply
        // below.
        ApplyLocationFromApi(config, remote);

        if (config.SystemMode != SystemMode.Counter)
        {
            // An owner is created when none exists: user name is the mobile, role is Admin, and
            // the password hash is of the mobile. First throws if no Admin role exists.
            var owner = db.Users.FirstOrDefault(x => x.IsOwner);
            if (owner == null)
            {
                var adminRole = db.Roles.First(x => x.RoleName == "Admin");
                db.Users.Add(new User
                {
                    UserName = mobile.Trim(),
                    FullName = name.Trim(),
                    Mobile = mobile.Trim(),
                    PasswordHash = PasswordHasher.Hash(mobile.Trim()),
                    RoleId = adminRole.RoleId,
                    IsOwner = true,
                    IsActive = true
                });
            }
            else
            {
                // An existing owner gets new name and mobile, but the password is left unchanged.
                owner.FullName = name.Trim();
                owner.Mobile = mobile.Trim();
                owner.UserName = mobile.Trim();
                owner.IsActive = true;
            }

        }
        if (config.SystemMode != SystemMode.Counter)
        {
            // Sets the online-sync flag right after activation. An unreachable server leaves it
            // off.
            var o = LicenseServerClient.Status(mobile.Trim(), mac);
            config.LicenseOnlineSyncCheckedAt = DateTime.UtcNow;
            config.LicenseOnlineSyncEnabled = o.Reached && o.OnlineSyncEnabled;
            if (o.Reached)
                ApplyLocationFromApi(config, o);
        }
        // The audit entry, the configuration changes and the owner changes are all written in the
        // single save below.
        db.AuditLogs.Add(new AuditLog { Action = "License activated", Module = "Admin", Details = $"Mobile {mobile.Trim()} valid until {config.LicenseValidUntil:dd-MM-yyyy}" });
        try
        {
            // A failed save is returned as Fail, not thrown.
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            var detail = ex.GetBaseException().Message;
            return ServiceResult.Fail("Could not save license: " + detail);
        }

        // The server's message is preferred over the local one.
        return ServiceResult.Ok(
            remote.Message ?? $"License activated until {config.LicenseValidUntil:dd-MM-yyyy}.");
    }

    /// <summary>
    /// Returns the enum name. With no configuration row it is the name of the enum's default value.
    /// </summary>
    private string CurrentMode()
    {
        using var db = _factory.CreateDbContext();
        return db.Configurations.AsNoTracking().Select(x => x.SystemMode).FirstOrDefault().ToString();
    }

    /// <summary>
    /// Trims, upper-cases, keeps letters, digits, '-' and '_', and caps the result at 20
    /// characters. For example, " br-01 east " becomes "BR-01EAST", and "###" becomes MAIN.
    /// </summary>
    private static string NormalizeLocationCode(string code)
    {
        var c = code.Trim().ToUpperInvariant();
        var chars = c.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray();
        c = new string(chars);
        if (c.Length == 0)
            return "MAIN";
        return c.Length > 20 ? c.Substring(0, 20) : c;
    }

    /// <summary>
    /// Overwrites only with values the reply carries: a positive id, non-blank code and name, and a
    /// positive counter limit. Anything else keeps the stored value.
    /// </summary>
    private static void ApplyLocationFromApi(AppConfiguration config, LicenseServerClient.ApiResult remote)
    {
        if (remote.LocationId.HasValue && remote.LocationId.Value > 0)
            config.LicenseLocationId = remote.LocationId.Value;
        if (!string.IsNullOrWhiteSpace(remote.LocationCode))
            config.LicenseLocationCode = remote.LocationCode!.Trim();
        if (!string.IsNullOrWhiteSpace(remote.LocationName))
            config.LicenseLocationName = remote.LocationName!.Trim();
        if (remote.MaxCounters > 0)
            config.LicenseMaxCounters = remote.MaxCounters;
    }

    /// <summary>
    /// Copies the submitted shop fields onto the stored Company row, filling defaults, and marks
    /// shop setup done.
    /// </summary>
    public ServiceResult SaveShop(Company company)
    {
        if (string.IsNullOrWhiteSpace(company.ShopName))
            return ServiceResult.Fail("Shop name is required.");

        using var db = _factory.CreateDbContext();
        var shop = db.Companies.First();
        shop.ShopName = company.ShopName.Trim();
        shop.Address = company.Address?.Trim();
        shop.Mobile = company.Mobile?.Trim();
        shop.Email = company.Email?.Trim();
        shop.Logo = company.Logo;
        // A blank currency defaults to "BDT". A blank prefix defaults to "INV" and a blank message
        // to "Thank you".
        shop.Currency = string.IsNullOrWhiteSpace(company.Currency) ? "BDT" : company.Currency.Trim();
        // Decimal places outside 0–4 fall back to 2. For example, 5 is stored as 2 and 3 stays 3.
        shop.DecimalPlaces = company.DecimalPlaces is < 0 or > 4 ? 2 : company.DecimalPlaces;
        shop.InvoicePrefix = string.IsNullOrWhiteSpace(company.InvoicePrefix) ? "INV" : company.InvoicePrefix.Trim();
        // Zero or negative values keep the current next invoice number.
        if (company.NextInvoiceNo > 0) shop.NextInvoiceNo = company.NextInvoiceNo;
        shop.VatEnabled = company.VatEnabled;
        shop.VatPercent = company.VatPercent;
        shop.DiscountEnabled = company.DiscountEnabled;
        shop.AllowAdjustRateOnInvoice = company.AllowAdjustRateOnInvoice;
        shop.AddDescriptionOnInvoice = company.AddDescriptionOnInvoice;
        shop.UpdateSalePriceOnInvoice = company.UpdateSalePriceOnInvoice;
        shop.UpdateBuyPriceOnGrn = company.UpdateBuyPriceOnGrn;
        // Any format other than Zreport58mm is stored as Zreport.
        shop.InvoiceFormat = company.InvoiceFormat == InvoiceFormat.Zreport58mm
            ? InvoiceFormat.Zreport58mm
            : InvoiceFormat.Zreport;
        shop.ThankYouMessage = string.IsNullOrWhiteSpace(company.ThankYouMessage) ? "Thank you" : company.ThankYouMessage.Trim();

        // Marked done on save.
        db.Configurations.First().ShopSetupDone = true;

        // The shop fields and the ShopSetupDone flag are saved together.
        db.SaveChanges();
        return ServiceResult.Ok("Shop setup saved.");
    }

    /// <summary>Saves the POS invoice layout (not allowed on a counter PC).</summary>
    public ServiceResult SavePosInvoiceFormat(InvoiceFormat format)
    {
        // The mode is read untracked, and the Company row is tracked for the write.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        if (config.SystemMode == SystemMode.Counter)
        {
            return ServiceResult.Fail("Change POS layout on the server PC (Shop Setup).");
        }

        var shop = db.Companies.First();
        // Same two-value mapping as SaveShop.
        shop.InvoiceFormat = format == InvoiceFormat.Zreport58mm
            ? InvoiceFormat.Zreport58mm
            : InvoiceFormat.Zreport;
        db.SaveChanges();
        return ServiceResult.Ok("POS layout saved.");
    }

    /// <summary>Turn order-ready SMS on/off. SMS is only ever sent when an order is marked Ready.</summary>
    public ServiceResult SaveSmsEnabled(bool enabled)
    {
        // Writes only the SMS flag. The message text depends on the new value.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        config.SmsEnabled = enabled;
        db.SaveChanges();
        return ServiceResult.Ok(enabled
            ? "SMS enabled. A message is sent only when an order is marked Ready."
            : "SMS disabled.");
    }

    /// <summary>
    /// The active owner with role permissions and menu access loaded, untracked.
    /// </summary>
    public User? GetOwner()
    {
        using var db = _factory.CreateDbContext();
        return db.Users.AsNoTracking().Include(x => x.Role).ThenInclude(x => x!.Permissions).Include(x => x.MenuAccess)
            .FirstOrDefault(x => x.IsOwner && x.IsActive);
    }

    /// <summary>
    /// Exact user-name match among active users, checked only against PasswordHash. Unlike
    /// LoginById, there is no license check.
    /// </summary>
    public User? Login(string userName, string password)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.Include(x => x.Role).ThenInclude(x => x!.Permissions).Include(x => x.MenuAccess)
            .FirstOrDefault(x => x.UserName == userName && x.IsActive);
        if (user == null)
            return null;
        // The user comes from a disposed context, so changes to it are not saved.
        return PasswordHasher.Verify(password, user.PasswordHash) ? user : null;
    }

    /// <summary>
    /// The license is checked first, which may call the license server when the local check fails.
    /// </summary>
    public User? LoginById(int userId, string password)
    {
        if (!IsLicenseActive())
            return null;

        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking().Include(x => x.Role).ThenInclude(x => x!.Permissions)
            .Include(x => x.MenuAccess)
            .FirstOrDefault(x => x.UserId == userId && x.IsActive);
        // Unknown or inactive user ids return null.
        if (user == null)
            return null;

        // Users without a login password sign in directly.
        if (string.IsNullOrWhiteSpace(user.LoginPassword))
            return user;

        // A blank or whitespace-only entry is refused for users who do have a login password.
        var entered = (password ?? "").Trim();
        if (entered.Length == 0)
            return null;

        // The trimmed entry is checked against the trimmed LoginPassword. If that fails, the
        // untrimmed entry is tried against PasswordHash.
        if (PasswordHasher.Verify(entered, user.LoginPassword.Trim()))
            return user;

        return PasswordHasher.Verify(password ?? "", user.PasswordHash) ? user : null;
    }

    /// <summary>
    /// Only the license and the user's active flag are checked. No password is required.
    /// </summary>
    public User? LoginWithoutPassword(int userId)
    {
        if (!IsLicenseActive())
            return null;

        using var db = _factory.CreateDbContext();
        return db.Users.AsNoTracking().Include(x => x.Role).ThenInclude(x => x!.Permissions)
            .Include(x => x.MenuAccess)
            .FirstOrDefault(x => x.UserId == userId && x.IsActive);
    }

    /// <summary>
    /// Active users with their roles, sorted by full name.
    /// </summary>
    public List<User> ActiveUsers()
    {
        using var db = _factory.CreateDbContext();
        return db.Users.AsNoTracking().Include(x => x.Role).Where(x => x.IsActive).OrderBy(x => x.FullName).ToList();
    }

    /// <summary>
    /// An unknown user id is ignored without an error.
    /// </summary>
    public void SaveSaleScreenPrefs(int userId, bool inStockOnly, bool askQty)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (user == null) return;
        user.SaleInStockOnly = inStockOnly;
        user.SaleAskQty = askQty;
        db.SaveChanges();
    }

    /// <summary>Counter PC only — ensure a local counter exists for this PC.</summary>
    public void EnsureCounterForThisPc()
    {
        // Does nothing outside Counter mode. Otherwise CounterSaleService creates or updates the
        // counter row within this context.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        if (config.SystemMode != SystemMode.Counter)
            return;
        CounterSaleService.EnsureLocalCounter(db, config);
    }

    /// <summary>
    /// After Activate on this PC: rename counter and store the given invoice code
    /// on the local counter.
    /// </summary>
    public void ApplyCounterInvoiceAfterActivate(string? counterName, string? invoiceCode)
    {
        // The new name is set on the tracked configuration before EnsureLocalCounter and
        // DefaultCounterName read it.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.First();
        if (!string.IsNullOrWhiteSpace(counterName))
            config.CounterName = counterName.Trim();

        CounterSaleService.EnsureLocalCounter(db, config);
        // The invoice code goes to the counter found under DefaultCounterName. If no counter has
        // that name, the code is dropped.
        if (!string.IsNullOrWhiteSpace(invoiceCode))
        {
            var name = CounterSaleService.DefaultCounterName(config);
            var counter = CounterSaleService.FindByName(db, name);
            if (counter != null)
                counter.InvoiceCode = invoiceCode.Trim();
        }

        // The counter name, the counter row and the invoice code are all saved in one call.
        db.SaveChanges();
    }
}
