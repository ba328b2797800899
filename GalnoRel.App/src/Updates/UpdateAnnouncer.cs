using System.Windows;
using GalnoRel.App.Studio;
using GalnoRel.Core.Updates;

namespace GalnoRel.App.Updates;

/// <summary>
/// The quiet question the launcher asks when it opens: is there a newer GalnoRel, and would
/// the operator like to go to the Updates page for it. Never asked mid-session, since the
/// launcher only shows between booth days.
/// </summary>
public static class UpdateAnnouncer
{
    /// <summary>
    /// True when an update may be offered now and the operator said yes to seeing it. No
    /// update, a check that failed, a gate that says not now, or a no all give false.
    /// </summary>
    public static async Task<bool> OfferIfAnyAsync(Window owner)
    {
        var settings = UpdateSettings.Load();
        // Opening the launcher is a launch: asked when launch checks are on, or when the day's check is due.
        if (!settings.ShouldCheckOnLaunch() && !settings.ShouldCheck(DateTime.UtcNow)) return false;

        var result = await UpdateClient.CheckAsync(settings, UpdatesControl.CurrentVersion,
            MainWindow.SafeFingerprint(), MainWindow.SafeLicenceKey());
        // A failed check still counts as the day's check, as it does on the booth.
        settings.RecordCheck(DateTime.UtcNow);
        settings.SaveQuietly();
        if (!result.Checked || result.Update is not { } update) return false;

        var moment = new BoothMoment(false, false, MeteredConnection.IsMetered());
        if (!UpdateGate.CanOffer(update, settings, moment, DateTime.UtcNow).Allowed) return false;

        var answer = MessageBox.Show(owner,
            $"GalnoRel {update.Version} is {(update.Mandatory ? "a required update" : "available")}. " +
            $"You are running {UpdatesControl.CurrentVersion}.\n\nOpen Updates to install it?",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes) return true;

        // A no puts the question off for a day, the same as the booth's Later.
        settings.RemindLater(DateTime.UtcNow);
        settings.SaveQuietly();
        return false;
    }
}
