namespace GalnoRel.Core.Cloud;

using System;
using System.Collections.Generic;

using GalnoRel.Core.Models;

/// <summary>Derivation of the opening spans from an activity schedule: every run of non-standby minutes becomes one span.</summary>
public static class OpeningSpans
{
public static readonly TimeSpan Horizon = TimeSpan.FromDays(7);
static readonly TimeSpan Step = TimeSpan.FromMinutes(5);

/// <summary>The spans for a schedule, sampled every 5 minutes from the start of the previous day up to now+<see cref="Horizon"/>. Null when the schedule is off. Only standby closes a span; a run open at the horizon's far edge is cut there.</summary>
public static IReadOnlyList<OpenSpan>? Compute(ActivitySchedule schedule, DateTime nowLocal)
{
ArgumentNullException.ThrowIfNull(schedule);
if (!schedule.Enabled) return null;																	// schedule off: nothing shipped
var spans = new List<OpenSpan>();
var end = nowLocal + Horizon;
DateTime? runStart = null;
// Starting at yesterday's midnight lets a run already open now keep its real start instead of
// being cut at now.
for (var t = nowLocal.Date.AddDays(-1); t <= end; t += Step)
{
var active = schedule.ModeAt(t) != BoothMode.Closed;
// A span opens at its first active sample and closes at the first standby sample, so edges are
// exact only to 5 minutes.
if (active && runStart is null) runStart = t;
else if (!active && runStart is { } start) { spans.Add(new(ToUtc(start), ToUtc(t))); runStart = null; }
}
if (runStart is { } last) spans.Add(new(ToUtc(last), ToUtc(end)));
return spans;
}

/// <summary>Treat a wall-clock time as local and convert it to UTC.</summary>
static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
}

/// <summary>One derived opening span: open at OpenUtc, closed at CloseUtc.</summary>
public sealed record OpenSpan(DateTime OpenUtc, DateTime CloseUtc);
