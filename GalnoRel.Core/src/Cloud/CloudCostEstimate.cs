namespace GalnoRel.Core.Cloud;

/// <summary>
/// What a session is expected to weigh in Cloudflare R2, and so what keeping sessions for a
/// month or two is expected to cost once the 10 GB storage allowance is spent. Standard storage
/// only; egress is free and the rest is a few cents a year, so it is left off.
/// </summary>
public static class CloudCostEstimate
{
    public const double FreeGigabytes = 10;
    public const double DollarsPerGigabyteMonth = 0.015;

    /// <summary>A full session: print, photos, and gallery page.</summary>
    public const double FullSessionMegabytes = 8;

    /// <summary>A strip-only session: print, record, and gallery page.</summary>
    public const double StripOnlyMegabytes = 1.1;

    public const int RecommendedRetentionDays = 90;

    /// <summary>
    /// Photos lift the strip-only 1.1 MB to the full 8 MB, and animation adds 3 MB on top. Photos
    /// and animation give 11.0 MB; animation alone gives 4.1 MB.
    /// </summary>
    public static double MegabytesPerSession(bool uploadPhotos, bool uploadAnimation)
    {
        if (!uploadPhotos && !uploadAnimation)
        {
            return StripOnlyMegabytes;
        }

        var megabytes = StripOnlyMegabytes;
        if (uploadPhotos)
        {
            megabytes += FullSessionMegabytes - StripOnlyMegabytes;
        }
        if (uploadAnimation)
        {
            // Running a little high is the right way round for a budget.
            megabytes += 3;
        }
        return megabytes;
    }

    public readonly record struct Estimate(
        double MegabytesPerSession,
        int RetainedSessions,
        double StoredGigabytes,
        double MonthlyDollars)
    {
        public bool WithinFreeAllowance => StoredGigabytes <= FreeGigabytes;
    }

    public static Estimate ForMonthlyPace(
        double sessionsPerMonth,
        int retentionDays,
        double megabytesPerSession)
    {
        // A retention of zero or less is counted as a full year. Otherwise 30-day months are used,
        // so 90 days is 3.0 months.
        var months = retentionDays <= 0 ? 12 : retentionDays / 30.0;
        // A negative pace counts as none. At 1500 a month for 90 days, 4500 sessions are retained.
        var retained = (int)Math.Round(Math.Max(0, sessionsPerMonth) * months);
        // Gigabytes are 1024 MB here. 4500 sessions at 8 MB is about 35.16 GB; minus the 10 free,
        // about 25.16 GB bills at roughly $0.38 a month.
        var stored = retained * megabytesPerSession / 1024;
        var billable = Math.Max(0, stored - FreeGigabytes);
        return new Estimate(megabytesPerSession, retained, stored, billable * DollarsPerGigabyteMonth);
    }

    /// <summary>
    /// How many sessions the free allowance covers at a given session size.
    /// </summary>
    public static int SessionsWithinFreeAllowance(double megabytesPerSession)
    {
        // A size of zero or less has no limit. At 8 MB the allowance covers 1280 sessions; at 1.1
        // MB it covers 9309, rounded down.
        return megabytesPerSession <= 0
            ? int.MaxValue
            : (int)(FreeGigabytes * 1024 / megabytesPerSession);
    }
}
