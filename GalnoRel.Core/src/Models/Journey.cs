using System.Collections.Generic;

namespace GalnoRel.Core.Models;

/// <summary>
/// How one screen leads to another: the target it points at, how the player gets there, and what kind of
/// link it is.
/// </summary>
public sealed record ScreenLink(string Target, string How, ScreenLinkKind Kind);

/// <summary>
/// One screen along a reading of the journey, the link onward (null where the reading runs out) and the
/// side paths off it.
/// </summary>
public sealed record JourneyStep(Screen Screen, ScreenLink? Next, IReadOnlyList<JourneyDetour> Detours);

/// <summary>A side path off a step: the screen it leads to, the screen it leaves, and the link.</summary>
public sealed record JourneyDetour(Screen Screen, Screen From, ScreenLink Via);
