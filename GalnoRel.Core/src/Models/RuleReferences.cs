namespace GalnoRel.Core.Models;

/// <summary>
/// Every check a profile records, in one sequence: the checks on actions (screen entry,
/// hotspots, keybinds, form submits and profile keybinds) and those on element rules and skips.
/// </summary>
public static class RuleReferences
{
    public static IEnumerable<RuleCheck> All(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var fromActions = profile.Screens
            .SelectMany(s => s.OnEnterActions
                .Concat(s.Hotspots.SelectMany(h => h.Actions))
                .Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? []))
            .Concat(profile.Keybinds.SelectMany(k => k.Actions))
            .Where(a => a.When != null)
            .SelectMany(a => a.When!.Checks);

        // SkipWhen may be null. OfType<Rule> drops it, along with any null element rule.
        var fromRules = profile.Screens
            .SelectMany(s => s.ElementRules.Values.Append(s.SkipWhen))
            .OfType<Rule>()
            .SelectMany(r => r.Checks);

        return fromActions.Concat(fromRules);
    }

    /// <summary>
    /// Replaces one value with another in every check on the given subject that lists it.
    /// </summary>
    public static void Rename(Profile profile, CheckSubject subject, string from, string to)
    {
        foreach (var check in All(profile).Where(c => c.Subject == subject))
        {
            // Entries are trimmed and joined back without spaces, so renaming b to c in "a, b"
            // gives "a,c". The match here is case-sensitive, though Holds ignores case. Value2 is
            // never changed.
            var values = check.Value.Split(',').Select(v => v.Trim()).ToList();
            if (!values.Contains(from, StringComparer.Ordinal)) continue;
            check.Value = string.Join(",", values.Select(v => v == from ? to : v));
        }
    }
}
