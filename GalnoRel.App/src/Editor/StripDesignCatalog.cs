using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// Strip designs are looked up by name from actions and events, so every editor
/// that lets somebody see or manage them has to agree on what the names are, where
/// they are used and what happens to the references when one is renamed. Keeping
/// this in one place is how the editors stay consistent instead of drifting apart
/// sheet by sheet.
/// </summary>
internal static class StripDesignCatalog
{
    /// <summary>The names of all designs in the catalogue, in alphabetical order.</summary>
    public static List<string> Names(Profile profile)
        => profile.StripDesigns.Keys
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>The events that pick the design by name.</summary>
    public static List<string> EventsFor(Profile profile, string designName)
        => profile.Activity.Windows
            .Where(w => string.Equals(w.StripDesign, designName, StringComparison.Ordinal))
            .Select(w => string.IsNullOrWhiteSpace(w.Name) ? "an event" : w.Name)
            .ToList();

    /// <summary>
    /// Moves a design and every reference to it from one name to another: which
    /// strip shows on the screen, which events use it, which actions pick it, and
    /// anything a rule names. This is the single place renaming is done, so the
    /// next kind of reference added to the application has one function to update.
    /// </summary>
    public static void Rename(Profile profile, string from, string to)
    {
        // An unknown name, or a rename to the same name, changes nothing. If the new name already
        // holds a design, that design is replaced by the one being renamed.
        if (!profile.StripDesigns.TryGetValue(from, out var design) || from == to) return;

        profile.StripDesigns.Remove(from);
        profile.StripDesigns[to] = design;

        if (string.Equals(profile.StripLayoutDesignName, from, StringComparison.Ordinal))
            profile.StripLayoutDesignName = to;

        // Which strip shows on a screen: its print preview and its strip panes.
        foreach (var screen in profile.Screens)
        {
            if (string.Equals(screen.StripPreviewDesign, from, StringComparison.Ordinal))
                screen.StripPreviewDesign = to;
            foreach (var pane in screen.PhotoPanes.Where(p => string.Equals(p.StripDesign, from, StringComparison.Ordinal)))
                pane.StripDesign = to;
        }

        foreach (var w in profile.Activity.Windows
                     .Where(w => string.Equals(w.StripDesign, from, StringComparison.Ordinal)))
            w.StripDesign = to;

        // Only SelectStripDesign actions whose target matches ordinally are moved, so a target differing
        // only in case keeps its old name.
        foreach (var a in ActionsPicking(profile, from))
            a.Target = to;

        RuleReferences.Rename(profile, CheckSubject.StripDesign, from, to);
    }

    public static void Delete(Profile profile, string name)
    {
        profile.StripDesigns.Remove(name);
        // Clears the arrangement's own link so it never names a design that is gone.
        if (string.Equals(profile.StripLayoutDesignName, name, StringComparison.Ordinal))
            profile.StripLayoutDesignName = null;
    }

    /// <summary>
    /// The basis comes back unchanged when free; otherwise the first free name from "basis 2" to
    /// "basis 999" is used. With "Party" and "Party 2" taken, this gives "Party 3". Past that, four
    /// hex characters of a new GUID are appended with no further check.
    /// </summary>
    public static string FreeName(Profile profile, string basis)
    {
        if (!profile.StripDesigns.ContainsKey(basis)) return basis;
        for (var i = 2; i < 1000; i++)
        {
            var name = basis + " " + i.ToString();
            if (!profile.StripDesigns.ContainsKey(name)) return name;
        }
        return basis + " " + Guid.NewGuid().ToString("N")[..4];
    }

    /// <summary>
    /// Records the working arrangement under a name of its own, so it can later be
    /// restored, given to other events (including ones the activity has not reached
    /// yet) or picked by an action. It is always something a booth can show, so it
    /// is switched on whatever the working strip was; the live arrangement and any
    /// event picking this design are untouched.
    /// </summary>
    public static void SaveAs(Profile profile, StripLayout source, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The catalogue holds a clone, so source itself is neither stored nor switched on. An
        // existing design of the same name is replaced.
        var design = source.Clone();
        design.Enabled = true;
        profile.StripDesigns[name] = design;
    }

    /// <summary>
    /// Saves the arrangement over again under a name that is free in the catalogue.
    /// Returns the name actually used.
    /// </summary>
    public static string Duplicate(Profile profile, StripLayout source, string basis)
    {
        // A blank basis that is free comes back unchanged, and SaveAs then throws.
        var name = FreeName(profile, basis);
        SaveAs(profile, source, name);
        return name;
    }

    /// <summary>
    /// Makes the design the working arrangement, which is what applies when an event
    /// has no strip of its own, and takes it out of the catalogue so there is exactly
    /// one of it. Events and actions that picked it by name are pointed back at the
    /// arrangement, which now shows the same design.
    /// </summary>
    public static void PromoteToDefault(Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!profile.StripDesigns.TryGetValue(name, out var design)) return;

        // Whether the strip is shown survives the switch, whatever the design's own setting.
        var wasEnabled = profile.StripLayout.Enabled;
        profile.StripLayout.ApplyDesign(design);
        profile.StripLayout.Enabled = wasEnabled;
        profile.StripLayoutDesignName = null;
        profile.StripDesigns.Remove(name);

        // Events go to null, meaning they have no strip of their own and fall back to the
        // arrangement. Actions get an empty target, which ButtonsFor counts as setting no named
        // design.
        foreach (var w in profile.Activity.Windows
                     .Where(w => string.Equals(w.StripDesign, name, StringComparison.Ordinal)))
            w.StripDesign = null;

        foreach (var a in ActionsPicking(profile, name))
            a.Target = "";
    }

    /// <summary>
    /// Makes the working arrangement follow the catalogue, so a design picked from
    /// the list is the one being edited and the one events fall back to. A strip
    /// that was shown stays shown; one that was not is shown if the design is.
    /// </summary>
    public static void MakeDefault(Profile profile, string name)
    {
        if (!profile.StripDesigns.TryGetValue(name, out var design)) return;

        var wasEnabled = profile.StripLayout.Enabled;
        profile.StripLayout.ApplyDesign(design);
        // The strip is shown if either was. A hidden strip with an enabled design becomes shown,
        // and a shown one with a disabled design stays shown. Unlike PromoteToDefault, the design
        // stays listed and references keep its name.
        profile.StripLayout.Enabled = wasEnabled || design.Enabled;
        profile.StripLayoutDesignName = name;
    }

    /// <summary>
    /// Describes every hotspot, screen, form and key whose actions set the strip to
    /// the design; an empty design name stands for actions that set no named design.
    /// </summary>
    public static List<string> ButtonsFor(Profile profile, string designName)
        => ActionListsOf(profile)
            .Where(x => x.Actions.Any(a =>
                a.Type == ActionType.SelectStripDesign && TargetMatches(a.Target, designName)))
            .Select(x => x.Description)
            .ToList();

    /// <summary>
    /// Yields each screen's hotspots, entry actions, form and keys in that order, then the keys for
    /// every screen. A form is included only when the screen has one.
    /// </summary>
    private static IEnumerable<(string Description, List<BoothAction> Actions)> ActionListsOf(Profile profile)
    {
        foreach (var screen in profile.Screens)
        {
            foreach (var hotspot in screen.Hotspots)
                yield return ("'" + hotspot.Id + "'", hotspot.Actions);

            yield return ("'" + screen.Id + "' when it opens", screen.OnEnterActions);

            if (screen.Form is { } form)
                yield return ("'" + screen.Id + "' form", form.OnSubmitActions);

            foreach (var kb in screen.Keybinds)
                yield return ($"the {kb.Key} key on '{screen.Id}'", kb.Actions);
        }

        foreach (var kb in profile.Keybinds)
            yield return ("the " + kb.Key + " key for every screen", kb.Actions);
    }

    /// <summary>
    /// Materialised so callers get a fixed list of the action objects themselves to retarget.
    /// </summary>
    private static List<BoothAction> ActionsPicking(Profile profile, string designName)
        => ActionListsOf(profile)
            .SelectMany(x => x.Actions)
            .Where(a => a.Type == ActionType.SelectStripDesign
                && string.Equals(a.Target, designName, StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// An empty design name matches a null or empty target; otherwise the names must match
    /// ordinally.
    /// </summary>
    private static bool TargetMatches(string target, string designName)
        => designName.Length == 0
            ? string.IsNullOrEmpty(target)
            : string.Equals(target, designName, StringComparison.Ordinal);
}
