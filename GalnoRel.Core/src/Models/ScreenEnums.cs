namespace GalnoRel.Core.Models;

// ScreenElement.cs - the kinds of things a screen is made of, and the kinds
// of screens.

/// <summary>What kind of label a form field asks the guest to fill in.</summary>
public enum FormFieldKind { Text, Email, Phone, Number, Choice, YesNo }

/// <summary>
/// This is spelled Centre here but Center in TextAlign, so parsing by name must use each enum's own
/// spelling.
/// </summary>
public enum SlotAlignment { Left, Centre, Right }
public enum CountdownStyle { Plain, Circle, Pulse }
public enum TextAlign { Left, Center, Right }

/// <summary>Which past sessions a session browser shows.</summary>
public enum SessionBrowserMode { None, Gallery, Reprint, GuestGallery }

/// <summary>When a design asset on a screen is shown.</summary>
public enum DesignAssetShows { Always, WhenScreenOpens, WhenAButtonShowsIt }

/// <summary>What kind of media a screen plays.</summary>
public enum ScreenMediaKind { Image, Video, AnimatedGif }

/// <summary>How one screen leads to the next.</summary>
public enum ScreenLinkKind { Tap, Auto, Approved, Declined, Other }

/// <summary>What brings a screen up.</summary>
public enum ScreenTrigger
{
  /// <summary>
  /// Normal is 0, the trigger an unset value holds.
  /// </summary>
  Normal,
  BoothClosed,
  CameraDisconnected,
  PrinterDisconnected,
  WaitingForPayment,
  PaymentDeclined,
  PrintFailed,
}

/// <summary>When an element is shown.</summary>
public enum ShowWhen
{
  /// <summary>
  /// Always is 0, so an element with no setting reads as Always.
  /// </summary>
  Always,
  StillsOnly,
  GifOnly,
  BoomerangOnly,
  AnimationOnly,
  PrintingOnly,
  DigitalOnly,
  AiPendingOnly,
  AiDoneOnly,
  VideoOnly,
  MovingOnly,
  RecordingOnly,
  HasRecordingOnly,
  VideoSentOnly,
}

/// <summary>
/// What kind of screen this is.
/// </summary>
public enum ScreenSectionKind
{
  /// <summary>
  /// Part of the ordered main path through the booth.
  /// </summary>
  Flow,

  /// <summary>
  /// A screen that is not part of the main path.
  /// </summary>
  Status,

  /// <summary>
  /// Any other kind of screen.
  /// </summary>
  Other,

  /// <summary>
  /// A ready-made screen.
  /// </summary>
  ReadyMade,

  /// <summary>
  /// A second display (TV, monitor, secondary screen).
  /// </summary>
  SecondScreen,
}
