namespace GalnoRel.Core.Models;

// Checks.cs - every "IF" the booth can test.
//
// These are the questions a rule can ask about the person standing at
// the booth. "How many photos did they take?" "What filter did they pick?"
// Each one is a CHECK: a subject to look at, a way to compare, and a value
// to compare it against.
//
// In C# terms: an enum is a fixed list of choices. A property typed as an
// enum can only hold one of those choices, written like CheckSubject.Filter.

/// <summary>
/// Everything a rule can ask about.
/// </summary>
public enum CheckSubject
{
  // About this session's photos.
  PhotoNumber,       // which photo it is right now (a number)
  /// <summary>
  /// PhotoNumber is member 0, so a check whose subject was never set reads as a PhotoNumber check,
  /// not as Unsupported.
  /// </summary>
  PhotosTaken,       // how many photos the guest has used this session
  SessionKind,       // still / GIF / boomerang / video
  Filter,            // the colour grade they chose
  AiLook,            // the AI transform they chose
  StripDesign,       // the frame they picked
  PickedNumber,      // the number they were offered and left
  Value,             // the number on the button behind the rule
  Paid,              // whether the session has been paid for
  AmountAsked,       // what this session costs, in the machine's currency

  // About when and where.
  Tonight,           // tonight is the event (between the set hours)
  TimeOfDay,         // the time of day, as hour:minute
  DayOfWeek,         // which day of the week
  Event,             // whether today counts as an event at all

  // About how the booth is holding up.
  Internet,          // is the connection up
  Recording,         // is the guest on a voice note
  HasRecording,      // did they finish one
  VideoSent,         // has the message gone out yet
  RetakesUsed,       // how many retakes they have started
  PrintsThisSession, // how many prints out already
  GuestNumberToday,  // which guest this is today

  // Two readings the printer reports rather than being told.
  PaperLeft,         // the printer reports enough sheets for another print
  /// <summary>
  /// Values run from 0 in declaration order, so inserting a subject anywhere above shifts every
  /// later value. Rules saved as numbers would then point at different subjects.
  /// </summary>
  PrinterReady,      // the printer is plugged in and able to print right now

  // An unrecognised subject - a rule from a newer booth.
  Unsupported,
}

/// <summary>Whether a rule needs all of its checks to pass, or any one.</summary>
public enum RuleMatch { All, Any }
