using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoRel.Core.Models;

/// <summary>
/// Where each element sits in the stack, and moving one to a new spot.
/// </summary>
public static class ScreenLayers
{
    // These keys are the persisted form of a screen's layer order; changing one loses a stored arrangement.
    public const string LiveView = "live";
    public const string PhotoStrip = "strip";
    public const string PhotoReview = "review";
    public const string PastSessions = "sessions";
    public const string Overlay = "overlay";
    public const string Form = "form";
    public const string AnimationPreview = "animation";
    public const string Countdown = "countdown";
    public const string Qr = "qr";
    public const string NumberPicker = "numberpicker";
    public const string SessionVideo = "sessionvideo";

    /// <summary>Stable layer key for an element: the key is kind plus, where it can recur, id.</summary>
    public static string KeyOf(ScreenElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Kinds that can recur append an id; a missing part leaves just the prefix, e.g.
        // "button:". A PhotoStrip with a pane shares the "photo:" space with PhotoReview. Other
        // kinds fall back to the lowercased enum name.
        return element.Kind switch
        {
            ScreenElementKind.Button => "button:" + element.Hotspot?.Id,
            ScreenElementKind.DesignAsset => "asset:" + element.Asset?.Id,
            ScreenElementKind.Text => "text:" + element.Text?.Id,
            ScreenElementKind.Overlay => Overlay,
            ScreenElementKind.LiveView => LiveView,
            ScreenElementKind.PhotoStrip => element.PhotoPane is { } pane ? "photo:" + pane.Id : PhotoStrip,
            ScreenElementKind.PhotoReview => "photo:" + element.PhotoPane?.Id,
            ScreenElementKind.PastSessions => PastSessions,
            ScreenElementKind.Form => Form,
            ScreenElementKind.Countdown => Countdown,
            ScreenElementKind.QrCode => Qr,
            ScreenElementKind.NumberPicker => NumberPicker,
            ScreenElementKind.AnimationPreview => AnimationPreview,
            ScreenElementKind.SessionVideo => SessionVideo,
            _ => element.Kind.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>Where a key sits in the stock stack when the screen remembers no order for it.</summary>
    public static int DefaultRank(string key) => key switch
    {
        LiveView => 0,
        PhotoStrip => 1,
        AnimationPreview => 2,
        SessionVideo => 2,
        PhotoReview => 3,
        _ when key.StartsWith("photo:", StringComparison.Ordinal) => 3,
        PastSessions => 4,
        Overlay => 5,
        _ when key.StartsWith("asset:", StringComparison.Ordinal) => 6,
        _ when key.StartsWith("text:", StringComparison.Ordinal) => 7,
        _ when key.StartsWith("button:", StringComparison.Ordinal) => 8,
        Form => 9,
        Qr => 10,
        Countdown => 11,
        NumberPicker => 12,
        _ => 13,
    };

    public static IReadOnlyList<ScreenElement> Ordered(Screen screen, IEnumerable<ScreenElement> elements)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var items = elements.ToList();
        // If the stored order repeats a key, its first index wins.
        var known = screen.LayerOrder
            .Select((key, index) => (key, index))
            .GroupBy(pair => pair.key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().index, StringComparer.Ordinal);
        // Remembered keys always come before unremembered ones, since stored indexes and default
        // ranks are different scales; ties keep the input order.
        return items
            .Select((element, position) => (element, position, key: KeyOf(element)))
            .OrderBy(e => known.TryGetValue(e.key, out var index) ? 0 : 1)
            .ThenBy(e => known.TryGetValue(e.key, out var index) ? index : DefaultRank(e.key))
            .ThenBy(e => e.position)
            .Select(e => e.element)
            .ToList();
    }

    /// <summary>
    /// Every layer key the screen draws, each once — the shape a remembered order is stored in.
    /// </summary>
    public static IReadOnlyList<string> OrderedKeys(Screen screen)
    {
        var keys = new List<string>();
        foreach (var element in ScreenElements.Of(screen))
        {
            var key = KeyOf(element);
            if (!keys.Contains(key, StringComparer.Ordinal)) keys.Add(key);
        }
        return keys;
    }

    /// <summary>
    /// Move a layer to the given position among the screen's layer keys.
    /// A no-op for a key the screen doesn't draw, so a stale reference can't invent a layer.
    /// </summary>
    public static void Move(Screen screen, string key, int toIndex)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var keys = OrderedKeys(screen).ToList();
        var from = keys.IndexOf(key);
        if (from < 0) return;
        keys.RemoveAt(from);
        // Clamped against the list after removal, so a past-the-end index puts the key last and a
        // negative one first: [a,b,c] moving c to 0 gives [c,a,b].
        keys.Insert(Math.Clamp(toIndex, 0, keys.Count), key);
        // Stores every drawn key, so entries for layers no longer drawn drop out of the remembered
        // order.
        screen.LayerOrder = keys;
    }

    /// <summary>
    /// Drop everything remembered against a layer — its condition, rule, layer position and disregarded
    /// warnings — so a later layer reusing the key starts clean.
    /// </summary>
    public static void Forget(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        screen.ElementConditions.Remove(key);
        screen.ElementRules.Remove(key);
        // Clears every copy if the stored order repeats the key.
        screen.LayerOrder.RemoveAll(k => string.Equals(k, key, StringComparison.Ordinal));
        // The trailing colon keeps "button:1" from matching warnings for "button:10".
        screen.DisregardedWarnings.RemoveAll(k =>
            k.StartsWith("rules:show:" + key + ":", StringComparison.Ordinal));
        var notice = ActionRunOrder.CountdownNoticeKey(key);
        screen.DisregardedWarnings.RemoveAll(k => string.Equals(k, notice, StringComparison.Ordinal));
    }

    /// <summary>
    /// Carry per-element authoring under a new layer key: its condition, rule, layer position and
    /// disregarded warnings.
    /// </summary>
    public static void Rekey(Screen screen, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(screen);
        if (string.Equals(from, to, StringComparison.Ordinal)) return;
        // An existing condition or rule under the new key is overwritten; if the old key has none,
        // the new key's entry stays.
        if (screen.ElementConditions.Remove(from, out var condition))
            screen.ElementConditions[to] = condition;
        if (screen.ElementRules.Remove(from, out var rule))
            screen.ElementRules[to] = rule;
        var prefix = "rules:show:" + from + ":";
        for (var i = 0; i < screen.DisregardedWarnings.Count; i++)
        {
            if (screen.DisregardedWarnings[i].StartsWith(prefix, StringComparison.Ordinal))
                screen.DisregardedWarnings[i] = "rules:show:" + to + ":" + screen.DisregardedWarnings[i][prefix.Length..];
        }
        for (var i = 0; i < screen.LayerOrder.Count; i++)
        {
            if (string.Equals(screen.LayerOrder[i], from, StringComparison.Ordinal))
                screen.LayerOrder[i] = to;
        }
        var oldNotice = ActionRunOrder.CountdownNoticeKey(from);
        var newNotice = ActionRunOrder.CountdownNoticeKey(to);
        for (var i = 0; i < screen.DisregardedWarnings.Count; i++)
        {
            if (string.Equals(screen.DisregardedWarnings[i], oldNotice, StringComparison.Ordinal))
                screen.DisregardedWarnings[i] = newNotice;
        }
    }

    /// <summary>Whether anything authored has been filed against this layer key — a condition, a rule, a
    /// remembered position, or a disregarded countdown notice.</summary>
    public static bool IsRemembered(Screen screen, string key)
    {
        ArgumentNullException.ThrowIfNull(screen);
        return screen.ElementConditions.ContainsKey(key)
            || screen.ElementRules.ContainsKey(key)
            || screen.LayerOrder.Contains(key, StringComparer.Ordinal)
            || screen.DisregardedWarnings.Contains(ActionRunOrder.CountdownNoticeKey(key), StringComparer.Ordinal);
    }

    /// <summary>
    /// Nudge a layer one step along the order, by the sign of the direction, from where it actually sits.
    /// </summary>
    public static void Nudge(Screen screen, string key, int direction)
    {
        var keys = OrderedKeys(screen).ToList();
        var at = keys.IndexOf(key);
        if (at < 0) return;
        // Steps from the drawn position, not the stored index, and only by one whatever the
        // magnitude; at either end Move's clamp leaves the key where it is.
        Move(screen, key, at + Math.Sign(direction));
    }
}
