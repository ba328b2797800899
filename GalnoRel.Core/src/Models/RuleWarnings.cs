namespace GalnoRel.Core.Models;

/// <summary>Finds rules that can not work, so the designer can show them.</summary>
public static class RuleWarnings
{
    /// <summary>The warnings on this screen, less the ones the designer has switched off.</summary>
    /// <remarks><see cref="All"/> also lists the switched off ones.</remarks>
    public static IReadOnlyList<ScreenWarning> For(Profile profile, Screen screen)
        => All(profile, screen).Where(w => !ScreenWarnings.IsDisregarded(screen, w.Key)).ToList();

    /// <summary>Everything this screen has that could never run.</summary>
    /// <remarks>
    /// Every step chain here: the steps that run when the screen appears, each button's, and the
    /// form's submit steps, plus each element's show rule and the screen's own rule to skip past
    /// it. A chain can have more than one <see cref="ActionType.If"/>, and each one is checked on its own.
    /// </remarks>
    public static IReadOnlyList<ScreenWarning> All(Profile profile, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);

        var warnings = new List<ScreenWarning>();
        var saved = SessionValueCatalog.For(profile);
        // The largest frame count among enabled capture modes, or the session's photo count if
        // none are enabled. For example, enabled modes taking 3 and 4 photos give 4, so a rule
        // waiting for photo 5 gets a warning.
        var mostPhotos = CaptureModes.AllKinds
            .Select(k => profile.CaptureModes.Resolve(k, profile.Session))
            .Where(c => c.Enabled)
            .Select(c => c.FrameCount)
            .DefaultIfEmpty(profile.Session.PhotoCount)
            .Max();

        // What each screen does, named so a warning can say where the rule is. The key names the
        // chain rather than the position in it, so tidying one rule does not renumber a warning
        // somebody has already switched off.
        var chains = new List<(string Where, string Key, List<BoothAction> Steps)>
        {
            ("the steps when this screen opens", "on-enter", screen.OnEnterActions),
        };
        // Hidden buttons are left out, so their steps are never checked. A button with a blank
        // label is named by its Id.
        chains.AddRange(screen.Hotspots.Where(h => !h.Hidden).Select(h => (
            Where: "the '" + (string.IsNullOrWhiteSpace(h.Label) ? h.Id : h.Label) + "' button",
            Key: ActionRunOrder.ChainKeyForButton(h.Id),
            Steps: h.Actions)));
        if (screen.Form is { } form)
            chains.Add(("the form", "form-submit", form.OnSubmitActions));

        foreach (var (where, chain, steps) in chains)
        {
            // Any step can carry its own When rule, not only If heads, so every such rule is
            // checked.
            foreach (var step in steps.Where(s => s.When != null))
                CheckRule(step.When!, where, chain);

            // Counts If heads in chain order, so the first If is "IF 1". The count is part of each
            // warning key.
            var ifs = 0;
            // Every step is visited, including those inside another block, so an If nested in a
            // branch is counted and checked as a block of its own.
            for (var head = 0; head < steps.Count; head++)
                if (steps[head].Type == ActionType.If)
                {
                    ifs++;
                    var label = $"IF {ifs}";
                    var block = StepBlocks.BlockAt(steps, head);

                    // A branch holding nothing but block markers runs nothing.
                    bool BranchEmpty(int index)
                    {
                        var (first, last) = block.Steps(index);
                        // Math.Max keeps the count at 0 when last is before first, since
                        // Enumerable.Range throws on a negative count. All over an empty range is
                        // true, so a branch with no steps counts as empty.
                        return Enumerable.Range(first, Math.Max(0, last - first + 1))
                            .All(j => StepBlocks.IsMarker(steps[j].Type));
                    }

                    // A block with nothing to run, or with nothing in its first branch.
                    if (Enumerable.Range(0, block.Heads.Count).All(BranchEmpty))
                        Add(warnings, $"rules:{chain}:if-empty:{ifs}",
                            $"{label} in {where} has no steps, so it does nothing. Add steps, or remove it.");
                    else if (BranchEmpty(0))
                        Add(warnings, $"rules:{chain}:if-then-empty:{ifs}",
                            $"{label} in {where} has no steps in its first branch, so nothing happens when its test is true. " +
                            "Add steps, or remove the branch.");

                    // The branches in order. One nothing can ever take is under an Otherwise, or an
                    // "Otherwise if" that sits after another branch with the same rule in full.
                    var seen = new List<string>();
                    var afterOtherwise = false;
                    foreach (var branch in block.Heads.Select(h => steps[h]))
                    {
                        // One warning per If is enough. The break also stops repeat checks for any
                        // branch after the Otherwise.
                        if (afterOtherwise)
                        {
                            Add(warnings, $"rules:{chain}:if-after-otherwise:{ifs}",
                                $"{label} in {where} has a branch after its Otherwise, which never runs. Move it above the Otherwise.");
                            break;
                        }
                        if (branch.Type == ActionType.Otherwise)
                        {
                            afterOtherwise = true;
                            continue;
                        }

                        // Every head other than Otherwise is read as having a When. Branches match
                        // when RuleText words them the same, compared as exact strings, not by how
                        // they evaluate.
                        var phrase = RuleText.Describe(branch.When!, profile);
                        // The first branch's phrase is in the list too, so an "Otherwise if" that
                        // repeats the opening test is caught.
                        if (seen.Contains(phrase))
                            Add(warnings, $"rules:{chain}:if-same:{ifs}:{phrase}",
                                $"In {label} in {where}, \"Otherwise if {phrase}\" repeats a test above it, so it never runs. " +
                                "Change the test, or remove the branch.");
                        seen.Add(phrase);
                    }
                }
        }

        foreach (var (key, rule) in screen.ElementRules)
            CheckRule(rule, "the show rule on " + ElementName(screen, key), "show:" + key);

        // A single visible button with a show rule could hide the only way on, unless something
        // else moves the screen on. The start screen is left out.
        var visible = screen.Hotspots.Where(h => !h.Hidden).ToList();
        // Needs a show rule on the only visible button, no form, no auto-advance and no idle
        // timeout. A timeout that is null, zero or negative counts as none. The warning fires
        // whatever the rule says.
        if (visible.Count == 1
            && screen.Form == null
            && screen.ElementRules.ContainsKey("button:" + visible[0].Id)
            && string.IsNullOrWhiteSpace(screen.AutoAdvanceScreenId)
            && screen.IdleTimeoutSeconds is not > 0
            && !string.Equals(screen.Id, profile.StartScreenId, StringComparison.Ordinal))
            Add(warnings, "rules:show:no-way-on",
                "This screen's only button can be hidden by its show rule, and nothing moves the screen on, " +
                "so a guest could be left with no way on. Add another button, or set \"If nobody touches it\".");

        // A null skip rule or one with no checks is passed over entirely.
        if (screen.SkipWhen is { Checks.Count: > 0 } skipRule)
        {
            CheckRule(skipRule, "the skip rule", "skip");
            // The start screen is tested first, so it gets only the start warning and never the
            // nowhere one.
            if (string.Equals(screen.Id, profile.StartScreenId, StringComparison.Ordinal))
                Add(warnings, "rules:skip:start",
                    "The start screen is never skipped, so its skip rule does nothing. Remove the rule, or move it to another screen.");
            else if (ScreenGraph.RuleSkipTargetOf(screen) is not { } target || profile.FindScreen(target) == null)
                Add(warnings, "rules:skip:nowhere",
                    "This screen's skip rule has nowhere to send the guest, so the screen shows anyway. " +
                    "Choose a screen under \"Go to instead\", or give it an auto-advance.");
        }

        return warnings;

        // Each line of one rule, and the rule as a whole.
        void CheckRule(Rule rule, string where, string chain)
        {
            var whole = RuleText.Describe(rule, profile);
            foreach (var check in rule.Checks)
            {
                var line = RuleText.Describe(check, profile);
                // A line this version can not read gets only this warning. The else chain skips
                // every other check on it.
                if (check.Subject == CheckSubject.Unsupported || check.Op == CheckOp.Unsupported)
                {
                    // Keys hold the line's wording, and Add drops repeated keys, so two identical
                    // lines in one chain give one warning.
                    Add(warnings, "rules:" + chain + ":newer:" + line,
                        "A rule in " + where + " was made by a newer version of GalnoRel, so it is never true. Update GalnoRel.");
                }
                else if (Blank(check))
                {
                    Add(warnings, "rules:" + chain + ":blank:" + line,
                        $"A rule in {where}, \"{line}\", has nothing to compare with, so it is never true. Fill it in, or remove the line.");
                }
                else
                {
                    if (check.Subject == CheckSubject.Value && SessionValueCatalog.Find(saved, check.Name) == null)
                        Add(warnings, "rules:" + chain + ":unsaved:" + check.Name,
                            $"A rule in {where} checks \"{check.Name}\", but nothing saves a value by that name, so that line is never true. " +
                            "Save it with a \"Save a value\" step, a number picker or a form question, or fix the name.");

                    if (check.Subject is CheckSubject.SessionKind or CheckSubject.StripDesign or CheckSubject.Event
                        && check.Op is CheckOp.Is or CheckOp.IsNot or CheckOp.IsOneOf
                        && RuleText.Choices(check.Subject, profile) is { } choices)
                    {
                        // Splits on commas and drops blank pieces. Only the first unknown name is
                        // reported, matched without regard to case. For "A, b, c" with choices a
                        // and b, gone is "c".
                        var gone = check.Value.Split(',')
                            .Select(v => v.Trim())
                            .Where(v => v.Length > 0)
                            .FirstOrDefault(v => !choices.Any(c => string.Equals(c.Key, v, StringComparison.OrdinalIgnoreCase)));
                        if (gone != null)
                            Add(warnings, $"rules:{chain}:gone:{check.Subject}:{gone}",
                                $"A rule in {where} names {RuleText.LowerFirst(RuleText.SubjectName(check.Subject))} \"{gone}\", " +
                                "which is not in this profile, so that line is never true. Choose one that exists.");
                    }

                    // Only Is and AtLeast can wait for a photo past the last. A value that is not
                    // a whole number is left alone. With mostPhotos 4, "is 5" warns and "at least
                    // 4" does not.
                    if (check.Subject == CheckSubject.PhotoNumber
                        && check.Op is CheckOp.Is or CheckOp.AtLeast
                        && int.TryParse(check.Value.Trim(), out var photo)
                        && photo > mostPhotos)
                        Add(warnings, $"rules:{chain}:photo:{photo}",
                            $"A rule in {where} waits for photo {photo}, but no session here takes more than {mostPhotos}, so it is never true.");
                }
            }

            // Only "all" rules can contradict themselves. An "any" rule can still pass through
            // another line.
            if (rule.Match == RuleMatch.All && Contradicts(rule))
                Add(warnings, "rules:" + chain + ":never:" + whole,
                    $"A rule in {where}, \"{whole}\", asks for two different answers to the same thing at once, so it is never true. " +
                    "Change \"all\" to \"any\".");
        }
    }

    /// <summary>Whether a line of a rule has nothing to compare with.</summary>
    private static bool Blank(RuleCheck check)
    {
        // A value check with no name is blank whatever its operator.
        if (check.Subject == CheckSubject.Value && string.IsNullOrWhiteSpace(check.Name))
            return true;
        // Operators that take no value are never blank past this point.
        if (RuleText.NeedsNoValue(check.Op))
            return false;
        // A value of only commas and spaces, such as ", ,", counts as blank.
        if (string.IsNullOrWhiteSpace(check.Value.Replace(",", "")))
            return true;
        if (check.Op == CheckOp.Between && string.IsNullOrWhiteSpace(check.Value2))
            return true;
        // A time the checker can not read counts as blank, on either end of a Between.
        return check.Subject == CheckSubject.TimeOfDay
            && (RuleChecker.Time(check.Value) == null
                || (check.Op == CheckOp.Between && RuleChecker.Time(check.Value2) == null));
    }

    /// <summary>Whether the rule asks for two different values of the same thing at once.</summary>
    private static bool Contradicts(Rule rule) =>
        rule.Checks
            .Where(c => c.Op == CheckOp.Is && !string.IsNullOrWhiteSpace(c.Value))
            .GroupBy(c => (c.Subject, SessionValueCatalog.CleanName(c.Name)))
            .Any(g => g.Select(c => c.Value.Trim().ToUpperInvariant()).Distinct().Count() > 1);

    private static void Add(List<ScreenWarning> warnings, string key, string text)
    {
        // The first warning with a key wins and later ones are dropped, keeping keys unique for
        // switching off.
        if (warnings.All(w => w.Key != key))
            warnings.Add(new(key, text));
    }

    /// <summary>The element's name in quotes, or its key where it has none.</summary>
    private static string ElementName(Screen screen, string key)
    {
        // Takes the first element whose layer key matches. With none, or with a blank name, the
        // key itself is shown in quotes.
        var element = ScreenElements.Of(screen).FirstOrDefault(e => ScreenLayers.KeyOf(e) == key);
        return string.IsNullOrWhiteSpace(element?.Name) ? $"'{key}'" : $"'{element.Name}'";
    }
}
