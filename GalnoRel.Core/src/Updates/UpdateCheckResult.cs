namespace GalnoRel.Core.Updates;

/// <summary>
/// The answer to one update check: whether the service was reached, and the build it offers, if
/// any. <see cref="Problem"/> says why a check did not get through.
/// </summary>
public sealed record UpdateCheckResult(bool Checked, AvailableUpdate? Update, string Problem)
{
    /// <summary>The service was reached and has nothing newer.</summary>
    public static UpdateCheckResult UpToDate { get; } = new(true, null, "");

    /// <summary>The service was reached and offers <paramref name="update"/>.</summary>
    public static UpdateCheckResult Offering(AvailableUpdate update) => new(true, update, "");

    /// <summary>No definite answer; <paramref name="problem"/> can be shown as it is.</summary>
    public static UpdateCheckResult Failed(string problem) => new(false, null, problem);
}
