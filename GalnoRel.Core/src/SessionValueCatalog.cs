using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// One value a session can hold: the name it keeps, the values that name has been seen to hold
/// across the profile, and where it was set.
///
/// This is what feeds the pickers that ask for a value instead of holding it - an action's 'Value'
/// dropdown and the value a choice copies into its random deck - so the right answer is a pick
/// rather than something carried between screens in someone's head.
/// </summary>
/// <param name="Name">The name, exactly as an action stores it.</param>
/// <param name="IsNumber">True when every value seen for it is a number; false when any is not.</param>
/// <param name="KnownValues">Every value seen, in the order they were first seen. May be empty.</param>
/// <param name="SetBy">The places in the profile that set it, for the tooltip that explains where a value comes from.</param>
/// <param name="SavedByTheBooth">False when only a question's answer sets this name and no action saves it.
///
/// A price rule's value can come from there - the booth has to know what is allowed to be charged,
/// and a guest never types the amount. But it is not a value a screen stores or hands on, so it has
/// no business filling a save_value action's Value box or a choice's random deck.</param>
/// <param name="CanPrice">False when the booth does not know every value this can be - a name only a
/// question the guest types or draws into sets - so no amount could ever be worked out for every sale,
/// and it is not offered to pick from. Distinct from <paramref name="SavedByTheBooth"/>: a question with
/// fixed options is not saved by the booth either, and that one still works as a price.</param>
public sealed record SessionValueInfo(
    string Name,
    bool IsNumber,
    IReadOnlyList<string> KnownValues,
    IReadOnlyList<string> SetBy,
    bool SavedByTheBooth = true,
    bool CanPrice = true);

/// <summary>
/// The values a profile can put in a session, gathered from the actions that save them and the
/// questions that ask a guest for them.
///
/// Built by reading the profile rather than asking anyone to list them, so there is nothing to keep
/// in step.
/// </summary>
public static class SessionValueCatalog
{
    /// <summary>
    /// A value's name as an action stores it - lower case, underscores, and never a path.
    /// Matches <see cref="FormField.Slug"/>, so a question and a save_value against it agree on it.
    /// </summary>
    public static string CleanName(string? name) => FormField.Slug(name);

    /// <summary>
    /// The value with this name, matched the way the booth matches one: without regard to case.
    /// </summary>
    public static SessionValueInfo? Find(IEnumerable<SessionValueInfo> catalog, string? name)
    {
        // A name that cleans to nothing never matches an entry, even one with an empty name.
        var key = CleanName(name);
        return key.Length == 0
            ? null
            : catalog.FirstOrDefault(v => string.Equals(v.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every value this profile can put in a session, in the order each name is first seen.
    ///
    /// Two names that differ only in case are one name - the booth matches values without regard
    /// to it, so "Karma" and "karma" could not be told apart at runtime.
    /// What a name was seen to hold is the union of every place that keeps one: an action's Value =,
    /// and a question's Options.
    /// </summary>
    public static IReadOnlyList<SessionValueInfo> For(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var order = new List<string>();
        // These maps ignore case, so the spelling first seen becomes the entry's Name and later
        // spellings join it.
        var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var setBy = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var numberKnown = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Names set by a question whose answer the guest types or draws. The booth does not know
        // the value ahead, so it cannot be priced on - unless an action also saves it.
        var typedIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every screen, since a value saved anywhere is still saved for the session.
        var everyScreen = profile.Screens;
        var byTheBooth = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A call can only add to what is known. Booth ownership and typed-in status are both
        // sticky once set, so the order in which places are read does not change the result.
        void Add(string name, IEnumerable<string> known, string where, bool? isNumber, bool booth = true, bool canPrice = true)
        {
            if (booth)
                byTheBooth.Add(name);
            if (!canPrice)
                typedIn.Add(name);

            if (!values.ContainsKey(name))
            {
                order.Add(name);
                values[name] = new List<string>();
                setBy[name] = new List<string>();
            }

            foreach (var value in known)
            {
                // Values are kept without duplicates, ignoring case: "Gold" then "gold" keeps only
                // "Gold".
                if (!values[name].Contains(value, StringComparer.OrdinalIgnoreCase))
                    values[name].Add(value);
            }

            // Places compare exactly, since they are text built here and not something the guest
            // typed.
            if (!setBy[name].Contains(where, StringComparer.Ordinal))
                setBy[name].Add(where);

            // A name is a number only when every place that keeps it keeps a number.
            // Inconclusive - null - leaves what has been seen so far standing.
            if (isNumber is { } number)
                numberKnown[name] = numberKnown.TryGetValue(name, out var already) ? already && number : number;
        }

        // A name with no conclusive sighting reports IsNumber false. If any action saves a name,
        // it can be priced, even when a typed question also sets it.
        SessionValueInfo Build(string name) => new(
            name,
            IsNumber: numberKnown.TryGetValue(name, out var allNumbers) && allNumbers,
            KnownValues: values[name],
            SetBy: setBy[name],
            SavedByTheBooth: byTheBooth.Contains(name),
            CanPrice: byTheBooth.Contains(name) || !typedIn.Contains(name));

        foreach (var screen in everyScreen)
        {
            // A screen with no name is described by its Id.
            var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;

            foreach (var (action, place) in ActionsWithPlaces(screen, name))
            {
                switch (action.Type)
                {
                    case ActionType.SaveValue:
                        // The name it stores under. One with no name - an incomplete half-edited row, or a
                        // save_value action left pointing at nothing - keeps nothing, and must not be offered.
                        if (CleanName(action.Target) is { Length: > 0 } saved)
                        {
                            // An empty Value still records the name and its place, but adds no
                            // known value.
                            var expression = action.Value?.Trim() ?? "";
                            Add(saved,
                                expression.Length > 0 ? [expression] : Array.Empty<string>(),
                                place,
                                expression.Length > 0 ? SessionValueNumbers.TryParse(expression, out _) : null);
                            // The booth itself writes it - a screen's save_value - so its value is known to the booth.
                        }

                        break;

                    case ActionType.AskForNumber:
                        // The answer is always kept as 'number', and also under the name it is
                        // saved as, when one is chosen.
                        if (action.Number is { } prompt)
                        {
                            // At most 200 offered numbers are listed, written with the invariant
                            // culture so 2.5 never reads as "2,5".
                            var offered = prompt.Offered().Take(200).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList();
                            // Every ask-for-number action adds to "number", so it collects the
                            // offers of all of them.
                            Add("number", offered, place, isNumber: true);
                            if (CleanName(prompt.SaveAs) is { Length: > 0 } savedAs)
                                Add(savedAs, offered, place, isNumber: true);
                        }

                        break;
                }
            }

            foreach (var field in screen.Form?.Fields ?? new List<FormField>())
            {
                // A question whose id cleans to nothing sets no name and is skipped.
                if (CleanName(field.Id) is not { Length: > 0 } answer)
                    continue;

                var place = "a question on '" + name + "'";

                switch (field.Kind)
                {
                    // A typed question knows no values - every number is whatever was typed.
                    case FormFieldKind.Number:
                        Add(answer, Array.Empty<string>(), place, isNumber: true, booth: false, canPrice: false);
                        break;

                    case FormFieldKind.Choice:
                        // A choice with no options is not a number, since nothing about it is
                        // known.
                        Add(answer, field.Options, place,
                            isNumber: field.Options.Count > 0 && field.Options.All(o => SessionValueNumbers.TryParse(o, out _)),
                            booth: false,
                            canPrice: true);
                        break;

                    // A yes/no question answers yes or no.
                    case FormFieldKind.YesNo:
                        Add(answer, ["Yes", "No"], place, isNumber: false, booth: false, canPrice: true);
                        break;

                    // Anything else holds whatever the guest gave, which is not known before.
                    default:
                        Add(answer, Array.Empty<string>(), place, isNumber: false, booth: false, canPrice: false);
                        break;
                }
            }
        }

        // Names come out in the order they were first seen across screens, actions and then
        // questions.
        return order.Select(Build).ToList();
    }

    /// <summary>
    /// Every action a screen can run, paired with where it runs - when it opens, when a button
    /// that is not hidden is clicked, or when a form is submitted - since the same pickers are
    /// wired up for each.
    /// </summary>
    public static IEnumerable<(BoothAction Action, string Place)> ActionsWithPlaces(Screen screen, string screenName)
    {
        ArgumentNullException.ThrowIfNull(screen);

        foreach (var action in screen.OnEnterActions)
            yield return (action, "'" + screenName + "' when it opens");

        // Hidden buttons are skipped, so their actions never appear as a source of values.
        foreach (var hotspot in screen.Hotspots.Where(h => !h.Hidden))
        {
            var button = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label;
            foreach (var action in hotspot.Actions)
                yield return (action, $"button '{button}' on '{screenName}'");
        }

        // The actions a screen's form runs when it is submitted.
        foreach (var action in screen.Form?.OnSubmitActions ?? [])
            yield return (action, "the form on '" + screenName + "'");
    }
}
