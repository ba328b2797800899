namespace GalnoRel.Core.Licensing;

/// <summary>
/// Whether this installation may run without watermarks.
///
/// Licensed and Grace suppress the watermark, everything else does not. Kept
/// separate from the application and the UI so the rule can be tested as a
/// function, with no window and no machine identity involved.
/// </summary>
public enum LicenseStatus
{
    /// <summary>No valid activation. Full fat watermark everywhere.</summary>
    Trial,
    /// <summary>Active, and within its validity window. No watermark.</summary>
    Licensed,
    /// <summary>Past its paid validity but inside the grace window.</summary>
    Grace,
    /// <summary>Past validity and past grace. Watermark returns.</summary>
    Expired,
    /// <summary>Pulled by the developer. Watermark returns regardless of dates.</summary>
    Revoked,
}

/// <summary>
/// The live answer to "may this booth run unwatermarked right now?"
/// </summary>
/// <remarks>
/// Produced once at startup and again whenever the license is refreshed.
/// The UI reads it. Nothing else may decide policy, or the desktop and the
/// worker would disagree about what a customer paid for.
/// </remarks>
public sealed record LicenseState(LicenseStatus Status, ActivationPayload? License, string Reason)
{
    /// <summary>The booth is watermarking right now.</summary>
    public bool IsWatermarked => Status is LicenseStatus.Trial or LicenseStatus.Expired or LicenseStatus.Revoked;

    /// <summary>True for the states that want the customer's attention.</summary>
    public bool NeedsAttention => Status is LicenseStatus.Grace
        or LicenseStatus.Expired or LicenseStatus.Revoked;

    /// <summary>Empty rather than null when there is no license, so UI bindings are safe.</summary>
    public string CustomerName => License?.CustomerName ?? "";

    /// <summary>
    /// AsTrial never carries a License. LicenseService relies on that to tell a refusal from a
    /// usable license.
    /// </summary>
    public static LicenseState AsTrial(string reason) =>
        new(LicenseStatus.Trial, null, reason);

    /// <summary>One line for the title bar's license chip.</summary>
    public string Headline => Status switch
    {
        LicenseStatus.Licensed => "Licensed to " + CustomerName,
        LicenseStatus.Grace => "License expired. " + Reason,
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Revoked => "License revoked",
        _ => "Trial. Photos are watermarked",
    };

    /// <summary>
    /// Human countdown for a licensed or grace-period license with an expiry date.
    /// Null when there is nothing to count (trial, expired, revoked, perpetual) or
    /// the expiry has already passed. Never precise to the second; the clock in a
    /// booth is not.
    /// </summary>
    public string? CountdownText(DateTime nowUtc)
    {
        // Grace only arises after expiry. For a state judged at the same time, the remaining time
        // is not positive and the method returns null.
        if (Status is not (LicenseStatus.Licensed or LicenseStatus.Grace)) return null;
        if (License?.ExpiresUtc is not { } expires) return null;

        var remaining = expires - nowUtc;
        if (remaining <= TimeSpan.Zero) return null;

        // Day-granular far out, hour-granular close in.
        if (remaining.TotalDays >= 1)
        {
            // Whole days and whole hours are truncated. 2 days 5 hours 40 minutes reads "Expires
            // in 2 days 5 hours", and 3 days 0 hours 40 minutes reads "Expires in 3 days".
            var days = (int)remaining.TotalDays;
            var hours = remaining.Hours;
            var daysPart = $"{days} day{(days == 1 ? "" : "s")}";
            return hours <= 0
                ? $"Expires in {daysPart}"
                : $"Expires in {daysPart} {hours} hour{(hours == 1 ? "" : "s")}";
        }

        // Under a day the count rounds up: 23.2 hours reads "Expires in 24 hours", and 10 minutes
        // reads "Expires in 1 hour".
        var wholeHours = Math.Max(1, (int)Math.Ceiling(remaining.TotalHours));
        return $"Expires in {wholeHours} hour{(wholeHours == 1 ? "" : "s")}";
    }

    /// <summary>
    /// True when a licensed or grace-period license expires in under fourteen days
    /// (or has already expired). Always false for trial, expired, revoked, and
    /// perpetual licenses.
    /// </summary>
    public bool ShowsExpiryWarning(DateTime nowUtc)
    {
        if (Status is not (LicenseStatus.Licensed or LicenseStatus.Grace)) return false;
        if (License?.ExpiresUtc is not { } expires) return false;
        // A negative difference is under fourteen, so a past expiry keeps the warning on. Exactly
        // 14.0 days returns false.
        return (expires - nowUtc).TotalDays < 14;
    }

    /// <summary>
    /// Urgency band for the one-shot expiry toast. "red" under three days out,
    /// "amber" under fourteen, "none" otherwise. The caller is responsible for
    /// not re-firing a band it already rendered this session.
    /// </summary>
    public string ExpiryUrgency(DateTime nowUtc)
    {
        if (Status is not (LicenseStatus.Licensed or LicenseStatus.Grace) || License?.ExpiresUtc is not { } expires)
            return "none";
        // Boundaries fall into the calmer band: exactly 3.0 days is amber and exactly 14.0 is
        // none. A past expiry is red.
        var days = (expires - nowUtc).TotalDays;
        if (days < 3) return "red";
        if (days < 14) return "amber";
        return "none";
    }
}

/// <summary>
/// Turns a verified payload plus the clock into a state. Pure function, no I/O.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Grace keeps watermarks off for a few days past the paid window, so a late
    /// check-in or a real store holiday does not turn the booth back into a sign
    /// that says TRIAL. Binding stays hard regardless: grace is not a transfer.
    /// </summary>
    /// <param name="nowUtc">Caller must pass the monotonic watermark (ClockWitness), not raw DateTime.UtcNow.</param>
    public static LicenseState Evaluate(ActivationPayload? payload, string currentFingerprint, DateTime nowUtc)
    {
        // Order matters. A plugin token or one from another machine falls to trial before its
        // revoke flag or dates are read, so a revoked license copied to another machine shows as
        // trial, not revoked.
        if (payload is null) return LicenseState.AsTrial("No license installed.");

        // A plugin license opens the plugins and earns nothing else.
        if (payload.Plugin is not null)
            return LicenseState.AsTrial("A plugin license is not a GalnoRel license.");

        // A copied activation does nothing by default.
        if (!MachineFingerprint.Matches(payload.MachineFingerprint, currentFingerprint))
            return LicenseState.AsTrial("This license was activated on a different machine.");

        // Checked before expiry so a revoke is not softened by a date.
        if (payload.IsRevoked)
        {
            // A blank reason is replaced, so the state always carries a sentence to show.
            var reason = string.IsNullOrWhiteSpace(payload.RevokedReason)
                ? "Contact support." : payload.RevokedReason;
            return new LicenseState(LicenseStatus.Revoked, payload, reason);
        }

        // No expiry means perpetual, and GraceDays is then ignored.
        if (payload.ExpiresUtc is not { } expires)
            return new LicenseState(LicenseStatus.Licensed, payload, "Perpetual license.");

        // The check is inclusive: at the exact expiry instant the license is still Licensed.
        if (nowUtc <= expires)
            return new LicenseState(LicenseStatus.Licensed, payload,
                $"Valid until {expires:MMM d, yyyy}.");

        // A null or negative GraceDays counts as zero, so one tick past expiry is Expired.
        var graceEnd = expires.AddDays(Math.Max(0, payload.GraceDays ?? 0));
        if (nowUtc <= graceEnd)
        {
            // Example: expiry at day 0 with 7 grace days ends grace at day 7. At day 5.5, 1.5 days
            // remain and the text says 2 days.
            var daysLeft = (int)Math.Ceiling((graceEnd - nowUtc).TotalDays);
            return new LicenseState(LicenseStatus.Grace, payload,
                $"Renew within {daysLeft} day{(daysLeft == 1 ? "" : "s")} to keep watermarks off.");
        }

        // This is also reached once grace has ended. The reason gives the paid expiry date, not
        // the end of grace.
        return new LicenseState(LicenseStatus.Expired, payload, $"Expired {expires:MMM d, yyyy}.");
    }
}
