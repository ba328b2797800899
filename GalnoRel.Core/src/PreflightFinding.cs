namespace GalnoRel.Core;

/// <summary>One thing worth telling the operator before the booth takes money.</summary>
/// <remarks>
/// A record rather than two loose strings so that every place showing or judging the findings —
/// the banner that says what's wrong, the tooltip that lists them, and
/// <see cref="PreflightGate.FromFindings"/> which decides whether the capture stops — reads one
/// identical list instead of hand-copied collections that can drift.
/// </remarks>
public sealed record PreflightFinding(PreflightSeverity Severity, string Headline, string Detail);

/// <summary>The inputs <see cref="PreflightFindings.Of"/> reads – Core holds no references to the things being inspected.</summary>
public readonly record struct PreflightContext(
    bool TestModeActive,
    string? TestModeSummary,
    bool Watermarked,
    long? FreeDiskBytes,
    DateTime Now,
    string? CameraProblem = null,
    IReadOnlyList<Models.PrintMedia>? AvailableMedia = null,
    string? PrinterName = null,
    // Every printer's media, read in ONE pass – for the findings that compare printers against
    // each other. Null on callers with no printer in view.
    IReadOnlyList<PrinterMediaReading>? PrinterMedia = null,
    bool SessionRecordingLocked = false,
    // The booth's connectivity: an offline booth is a booth whose next customer may have nothing to take home.
    bool InternetDown = false,
    // Whether a microphone is available for recording.
    bool HasMicrophone = true,
    // What is wrong with the selected backup camera; null when there is nothing to report.
    string? BackupCameraProblem = null
);
