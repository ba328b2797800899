namespace GalnoRel.Core.Cloud;

using System.Text.Json;
using GalnoRel.Core.Models;

/// <summary>The fleet dashboard page (/monitor/fleet): the monitor's shared body rendered in Fleet mode, with asset root "../../" because the page lives in /monitor/fleet/.</summary>
public static class FleetPage
{
/// <summary>
/// The page sits two folders deep in /monitor/fleet/, so assets resolve from the site root; moving
/// it changes this.
/// </summary>
public const string RootFromFleet = "../../";

/// <summary>Full fleet page HTML for <paramref name="title"/> + <paramref name="settings"/>: the monitor's shared body in Fleet mode.</summary>
public static string Build(string title, MonitorSettings settings) => MonitorApp.Build(MonitorApp.Mode.Fleet, title, settings, RootFromFleet);
}
