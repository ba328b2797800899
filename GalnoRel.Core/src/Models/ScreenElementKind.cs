namespace GalnoRel.Core.Models;

/// <summary>
/// What sort of thing sits on a <see cref="Screen"/>. A screen's contents live in several
/// places at once - hotspots are their own list, while the live view, the strip preview
/// and the session browser are regions on the screen itself - so this is the one list of
/// what can be picked up.
/// </summary>
public enum ScreenElementKind
{
    /// <summary>
    /// Placed by the hotspot's own X, Y, Width and Height, not by a region stored on the screen, so
    /// it is not in KeepsRegionOnTheScreen.
    /// </summary>
    Button,
    LiveView,
    /// <summary>
    /// Also the kind given to a strip photo pane. A single-photo pane is PhotoReview.
    /// </summary>
    PhotoStrip,
    PhotoReview,
    PastSessions,
    /// <summary>
    /// A picture, GIF or clip on the screen (a logo, a sponsor's mark) that can be moved or
    /// resized like anything else.
    /// </summary>
    DesignAsset,
    Text,
    Overlay,
    Form,
    /// <summary>
    /// The numbers that count down before each shot, on a screen that starts the countdown.
    /// </summary>
    Countdown,
    /// <summary>
    /// The GIF or boomerang the session has just made, playing. A video session plays its
    /// clip here instead.
    /// </summary>
    AnimationPreview,
    /// <summary>
    /// Where the visit's recording plays. It belongs on a screen the guest reaches after the
    /// recording stops; until there is a finished video it shows nothing.
    /// </summary>
    SessionVideo,
    /// <summary>
    /// The code a guest scans to take their photos away, drawn where it is placed.
    /// </summary>
    QrCode,
    /// <summary>
    /// A minus / number / plus panel that stays on the screen, such as how many prints.
    /// </summary>
    NumberPicker,
}
