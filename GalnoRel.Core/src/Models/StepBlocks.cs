namespace GalnoRel.Core.Models;

/// <summary>An <see cref="ActionType.If"/> ... <see cref="ActionType.EndIf"/> block in a continuous
/// script and the way tools walk it - the site runs them too. Heads[0] is the If and every further
/// head an Otherwise If or Otherwise, indices into one action list.</summary>
public static class StepBlocks
{
    /// <summary>A marker belongs to the block above it, never by itself - an editor can only remove
    /// one as part of removing its block.</summary>
    public static bool IsMarker(ActionType type) => type is ActionType.If
        or ActionType.OtherwiseIf or ActionType.Otherwise or ActionType.EndIf;

    public static bool IsHead(ActionType type) =>
        type is ActionType.If or ActionType.OtherwiseIf or ActionType.Otherwise;

    /// <summary>The block starting at an If, or null when there is none there.</summary>
    public static Block? BlockAt(IReadOnlyList<BoothAction> steps, int start)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // Only an If opens a block, so any other index, including one out of range, gives null.
        if (start < 0 || start >= steps.Count || steps[start].Type != ActionType.If) return null;
        var heads = new List<int> { start };
        var nested = 0;
        for (int i = start + 1; i < steps.Count; i++)
            switch (steps[i].Type)
            {
                case ActionType.If:
                    nested++;
                    break;
                // The when covers both markers, so only heads at this block's own level count. An
                // inner block's Otherwise is skipped.
                case ActionType.OtherwiseIf or ActionType.Otherwise when nested == 0:
                    heads.Add(i);
                    break;
                case ActionType.EndIf:
                    if (nested == 0) return new Block(heads, i);
                    nested--;
                    break;
            }
        // Unclosed: End is steps.Count, one past the last index, so callers clamp it. With [If, a,
        // Otherwise, b, EndIf] the block is Heads {0, 2}, End 4.
        return new Block(heads, steps.Count);
    }

    /// <summary>The run <paramref name="index"/> stands in, seen the way the site runs it: from the
    /// head it starts at to the last item before the next marker at this level. Markers exclude
    /// themselves, so a editor can list exactly what it would move.</summary>
    public static (int First, int Last) SpanAt(IReadOnlyList<BoothAction> steps, int index)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var heads = new Stack<int>();
        for (int i = 0; i < index && i < steps.Count; i++)
            switch (steps[i].Type)
            {
                case ActionType.If:
                    heads.Push(i + 1);
                    break;
                case ActionType.OtherwiseIf or ActionType.Otherwise when heads.Count > 0:
                    heads.Pop();
                    heads.Push(i + 1);
                    break;
                case ActionType.EndIf when heads.Count > 0:
                    heads.Pop();
                    break;
            }
        // Outside every branch the run is the whole list. Run starts are one past a head, so First
        // is 0 only at top level, which AlwaysRuns relies on.
        if (heads.Count == 0) return (0, steps.Count - 1);
        var depth = 0;
        for (int i = index; i < steps.Count; i++)
        {
            var type = steps[i].Type;
            if (type == ActionType.If) depth++;
            else if (depth > 0) depth -= type == ActionType.EndIf ? 1 : 0;
            else if (IsMarker(type)) return (heads.Peek(), i - 1);
        }
        return (heads.Peek(), steps.Count - 1);
    }

    /// <summary>The actions that run whenever <paramref name="index"/> does: the rest of its run and
    /// everything after the block that holds it, excluding that block's other branches and the runs
    /// inside them.</summary>
    public static IEnumerable<BoothAction> AlwaysAfter(IReadOnlyList<BoothAction> steps, int index) =>
        After(steps, index, certainOnly: true);

    /// <summary>The actions that may still run after <paramref name="index"/> on the same pass: like
    /// AlwaysAfter, but counting the steps under later Ifs and those with a When of their own. The
    /// other branches of the block that holds index never follow it.</summary>
    public static IEnumerable<BoothAction> MayRunAfter(IReadOnlyList<BoothAction> steps, int index) =>
        After(steps, index, certainOnly: false);

    private static IEnumerable<BoothAction> After(IReadOnlyList<BoothAction> steps, int index,
        bool certainOnly)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var depth = 0;
        var sibling = -1;
        for (int i = index + 1; i < steps.Count; i++)
        {
            var type = steps[i].Type;
            if (sibling >= 0)
            {
                if (type == ActionType.If) sibling++;
                else if (type == ActionType.EndIf) sibling--;
                continue;
            }
            if (type == ActionType.If) { depth++; continue; }
            // The End If of a block holding index arrives at depth 0 and leaves it at 0, so the
            // steps after that block count as certain again.
            if (type == ActionType.EndIf) { depth = Math.Max(0, depth - 1); continue; }
            if (type is ActionType.OtherwiseIf or ActionType.Otherwise)
            {
                // A head at this level means index's branch is over. The rest of that block is
                // skipped through its End If, and sibling counts inner Ifs so that only the
                // matching End If stops the skip.
                sibling = depth == 0 ? 0 : -1;
                continue;
            }
            // Certain means outside any later block and with no When of its own.
            if (certainOnly && (depth != 0 || steps[i].When is not null)) continue;
            yield return steps[i];
        }
    }

    /// <summary>Whether a step runs on every pass the script is built for - own run and tail.</summary>
    public static bool AlwaysRuns(IReadOnlyList<BoothAction> steps, int index) =>
        steps[index].When is null && SpanAt(steps, index).First == 0;

    /// <summary>The block a move should take with a step: the whole block, a marker stands in for
    /// its head.</summary>
    public static (int First, int Last) UnitAt(IReadOnlyList<BoothAction> steps, int index)
    {
        var block = BlockAt(steps, index);
        // Only an If gives a block, so a plain step or another marker moves alone. An unclosed
        // block's End of steps.Count is clamped to the last index.
        return block is null ? (index, index) : (index, Math.Min(block.End, steps.Count - 1));
    }

    /// <summary>Moves a step, a whole block with the <c>If</c> leading, past the neighbour above or
    /// below: the site runs every step, so a move changes the order of play. Returns where the unit
    /// landed, or -1 when there is no spot that way. Never removes anything - the caller repairs the
    /// list: a move always keeps block markers in pairs, though not necessarily in an order.</summary>
    public static int Move(List<BoothAction> steps, int index, bool up)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var (spanFirst, spanLast) = SpanAt(steps, index);
        var (first, last) = UnitAt(steps, index);
        int target;
        if (up)
        {
            if (first <= spanFirst) return -1;
            var previous = first - 1;
            // Moving up past a block lands above its If, not inside it.
            if (steps[previous].Type == ActionType.EndIf)
                previous = StartOfBlockEndingAt(steps, previous);
            target = previous;
        }
        else
        {
            if (last >= spanLast) return -1;
            // The index is taken before removal: the neighbour unit's Last minus the unit's length
            // less one. A unit at 2..4 passing a single step at 5 goes to 5 - 2 = 3, just after
            // that step.
            target = UnitAt(steps, last + 1).Last - (last - first);
        }
        var unit = steps.GetRange(first, last - first + 1);
        steps.RemoveRange(first, unit.Count);
        steps.InsertRange(target, unit);
        return target;
    }

    private static int StartOfBlockEndingAt(IReadOnlyList<BoothAction> steps, int end)
    {
        var nested = 0;
        for (int i = end - 1; i >= 0; i--)
        {
            if (steps[i].Type == ActionType.EndIf) nested++;
            else if (steps[i].Type == ActionType.If)
            {
                if (nested == 0) return i;
                nested--;
            }
        }
        // With no matching If, the unit goes just above the stray End If alone.
        return end;
    }

    /// <summary>Drops block markers a stepwise editor left unpaired and closes the ones it left
    /// open, the way the site falls back on a broken block.</summary>
    public static bool Repair(List<BoothAction> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var changed = false;
        var depth = 0;
        for (int i = 0; i < steps.Count; i++)
        {
            switch (steps[i].Type)
            {
                case ActionType.If:
                    depth++;
                    continue;
                case ActionType.OtherwiseIf or ActionType.Otherwise when depth == 0:
                case ActionType.EndIf when depth == 0:
                    // Step back so the element that slid into i is read next.
                    steps.RemoveAt(i--);
                    changed = true;
                    continue;
                case ActionType.EndIf:
                    depth--;
                    break;
            }
        }
        // Ifs still open are closed at the end of the list: [EndIf, If, a] becomes [If, a, EndIf].
        for (; depth > 0; depth--)
        {
            steps.Add(new BoothAction { Type = ActionType.EndIf });
            changed = true;
        }
        return changed;
    }

    /// <summary>A fresh If block with an Otherwise and its End If.</summary>
    public static List<BoothAction> NewBlock(Rule? when, bool eachPhoto) =>
    [
        new BoothAction { Type = ActionType.If,        When = when, EachPhoto = eachPhoto },
        new BoothAction { Type = ActionType.Otherwise, EachPhoto = eachPhoto },
        new BoothAction { Type = ActionType.EndIf,     EachPhoto = eachPhoto },
    ];

    /// <summary>A further test for a block, to go in before its End If.</summary>
    public static List<BoothAction> NewOtherwiseIf(Rule? when, bool eachPhoto) =>
        [new BoothAction { Type = ActionType.OtherwiseIf, When = when, EachPhoto = eachPhoto }];

    /// <summary>The branch a block takes when none of its tests is true, to go in before its End If.</summary>
    public static List<BoothAction> NewOtherwise(bool eachPhoto) =>
        [new BoothAction { Type = ActionType.Otherwise, EachPhoto = eachPhoto }];

    /// <summary>
    /// End is the End If's index. Steps(b) runs from one past head b to one before the next head or
    /// End: with Heads {0, 2} and End 4, branch 0 is (1, 1) and branch 1 is (3, 3). An empty branch
    /// gives Last one below First.
    /// </summary>
    public sealed record Block(IReadOnlyList<int> Heads, int End)
    {
        public int Start => Heads[0];

        /// <summary>The steps of one branch, between its head and the next head or the end.</summary>
        public (int First, int Last) Steps(int branch) =>
            (Heads[branch] + 1, (branch + 1 < Heads.Count ? Heads[branch + 1] : End) - 1);
    }
}

/// <summary>Which runs of a script a pass plays: a <c>If</c> holds its run open while its rule
/// holds and drops the rest, an <c>Otherwise</c> takes what nothing matched. A rule is only ever
/// consulted for the <c>If</c>s on the road to the step asking.</summary>
public sealed class BranchWalk
{
    public bool Running => _open.Count == 0 || _open.Peek().Active;

    public bool InBranch => _open.Count > 0;

    /// <summary>Whether an action runs now: control actions never, plain steps under a branch only
    /// while their run is alive. <paramref name="holds"/> reads the rule of an open or reopened
    /// <c>If</c>. A stray <c>Otherwise</c> or <c>End If</c> runs nothing.</summary>
    public bool Admit(BoothAction step, Func<Rule, bool> holds)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(holds);
        switch (step.Type)
        {
            case ActionType.If:
                {
                    var enclosing = Running;
                    // Under a dead run the rule is never read and the If starts no branch, so its
                    // whole block stays off.
                    var matched = enclosing && holds(step.When!);
                    _open.Push((enclosing, matched, matched));
                    return false;
                }
            case ActionType.OtherwiseIf:
                {
                    if (_open.Count == 0) return false;
                    var (enclosing, matched, _) = _open.Pop();
                    var take = enclosing && !matched && holds(step.When!);
                    // Matched accumulates, so once any head in the chain is taken, no later
                    // Otherwise If is tried.
                    _open.Push((enclosing, matched || take, take));
                    return false;
                }
            case ActionType.Otherwise:
                {
                    if (_open.Count == 0) return false;
                    var (enclosing, matched, _) = _open.Pop();
                    // Otherwise takes the run only when nothing matched, and it sets Matched so
                    // any head after it stays off.
                    _open.Push((enclosing, true, enclosing && !matched));
                    return false;
                }
            case ActionType.EndIf:
                if (_open.Count > 0) _open.Pop();
                return false;
            default:
                // The top frame's Active already includes every enclosing frame, since a head is
                // only taken while Outer held.
                return Running;
        }
    }

    /// <summary>One frame per open branch: Outer held when the branch began, Matched while some
    /// rule in its chain held, Active when the open head's run is the one playing.</summary>
    private readonly Stack<(bool Outer, bool Matched, bool Active)> _open = new();
}
