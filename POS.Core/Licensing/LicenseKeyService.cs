namespace POS.Core.Licensing;

/// <summary>
/// Licence expiry checks. The date used is the later of the PC clock and the trusted date, so a
/// clock turned back cannot reopen an expired licence. The trusted date only moves forward: it is
/// raised to the internet date or to the local date on each day the app is used, and the usage-day
/// counter goes up with it, so the trusted date is already the floor those usage days set.
/// </summary>
public static class LicenseKeyService
{
    /// <summary>Active only with a valid-until date that the effective today has not passed.</summary>
    public static bool IsLicenseActive(DateTime? validUntil, int usageDays, DateTime? trustedDate) =>
        validUntil.HasValue && EffectiveToday(trustedDate) <= validUntil.Value.Date;

    /// <summary>Whole days from the effective today to the valid-until date; 0 when none or expired.</summary>
    public static int DaysRemaining(DateTime? validUntil, int usageDays, DateTime? trustedDate) =>
        validUntil.HasValue
            ? Math.Max(0, (validUntil.Value.Date - EffectiveToday(trustedDate)).Days)
            : 0;

    private static DateTime EffectiveToday(DateTime? trustedDate)
    {
        var today = DateTime.Today;
        return trustedDate.HasValue && trustedDate.Value.Date > today ? trustedDate.Value.Date : today;
    }
}
