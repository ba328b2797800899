using GalnoRel.Core;
using GalnoRel.Core.CustomCode;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Studio;

/// <summary>
/// What an installed plugin unlocks in Studio.
/// </summary>
static class PluginGates
{
    /// <summary>The page, and issue category, that session recording belongs to.</summary>
    public const string SessionRecordingPage = "Session Recording";

    /// <summary>The plugin's visible name.</summary>
    public const string JalleDorLabel = "JalleDor Features";

    /// <summary>Session recording is unlocked by its plugin.</summary>
    public static bool SessionRecording => Unlocked();

    /// <summary>The JalleDor page is unlocked by its plugin.</summary>
    public static bool JalleDor => Unlocked();

    /// <summary>Asks the App's plugin licences; the tests, which can't start the WPF App, answer it themselves.</summary>
    internal static Func<bool> Unlocked = () => App.SessionRecordingUnlocked;

    /// <summary>Whether the iOS builder is offered: what the installer chose, unless the experimental settings say otherwise.</summary>
    public static bool IosBuilder
    {
        get
        {
            // The installer's choice is the default, and an explicit choice in the experimental settings wins.
            if (ExperimentalSettings.Load().IosBuilder is bool chosen) return chosen;
            return InstallerChoseIosBuilder();
        }
    }

    /// <summary>What the installer recorded, regardless of any later change in the experimental settings.</summary>
    public static bool InstallerChoseIosBuilder()
    {
        try
        {
            // Look in both views so a 32-bit Studio on a 64-bit Windows finds a 64-bit install's answer.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(@"Software\AlneVel\GalnoRel");
                // Only a DWORD counts, and only 1 means chosen; the first DWORD found ends the
                // search, even a 0.
                if (key?.GetValue("IosBuilder") is int value) return value == 1;
            }
        }
        catch (Exception)
        {
            // An unreadable registry counts as not chosen.
        }
        // Missing or non-DWORD in both views means not chosen.
        return false;
    }

    /// <summary>
    /// Whether an action type is worth offering in the builder. Only the recording actions are gated,
    /// and the current value of whatever is being edited is always offered so it never loses it.
    /// </summary>
    public static bool Offers(ActionType type, ActionType current) => SessionRecording || !RecordingActions.Contains(type) || type == current;

    /// <summary>See <see cref="Offers(ActionType, ActionType)" />.</summary>
    public static bool Offers(ShowWhen when, ShowWhen current) => SessionRecording || !RecordingShowWhens.Contains(when) || when == current;

    /// <summary>
    /// Only these three actions are gated; every other action type is always offered.
    /// </summary>
    static readonly HashSet<ActionType> RecordingActions = new()
    {
        ActionType.StartRecording, ActionType.StopRecording, ActionType.UploadSessionVideo,
    };

    static readonly HashSet<ShowWhen> RecordingShowWhens = new()
    {
        ShowWhen.RecordingOnly, ShowWhen.HasRecordingOnly, ShowWhen.VideoSentOnly,
    };

    /// <summary>
    /// What this booth draws of the profile's screen. Without the plugin the recording status
    /// elements are left out; everything else is drawn as it is.
    /// </summary>
    public static IReadOnlyList<ScreenElement> Shown(IReadOnlyList<ScreenElement> elements)
        => SessionRecording ? elements : elements.Where(e => e.Kind != ScreenElementKind.SessionVideo).ToList();

    /// <summary>The builder's own warnings, adjusted for what this booth is licensed to do.</summary>
    public static IReadOnlyList<StudioIssue> Issues(Profile profile)
    {
        var issues = StudioIssues.For(profile);
        // With the plugin the builder's issues pass through unchanged.
        if (SessionRecording) return issues;

        // Without the plugin the recording warnings point at features this booth does not run.
        // Leave those out, but flag a profile that relies on recording.
        var trimmed = issues.Where(i => i.Category != SessionRecordingPage
            && !i.Code.StartsWith("runs-before-card", StringComparison.Ordinal) && !i.Code.StartsWith("session-video-", StringComparison.Ordinal)).ToList();
        // Recording issues are dropped by category or by code prefix, compared case-sensitively.
        // The License issue is added once, after the filter, so the filter never removes it.
        if (SessionRecordingFlow.UsesRecording(profile))
            trimmed.Add(new("License", StudioIssueLevel.Warning,
                "This profile uses Session recording but this booth has no JalleDor Features key",
                "Its recording buttons do nothing here. Enter a JalleDor Features plugin key under Plugins.",
                "plugin-missing-session-recording"));
        return trimmed;
    }
}
