using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.CustomCode;

/// <summary>The booth's side of the contract in the API script. It reads the command the page sent and
/// turns it into actions the booth already knows how to run: a design, a filter, pressing capture, paying,
/// sending, printing, taking a guest to the next screen. A command the booth cannot carry out is answered
/// with an error the page can show to the guest.</summary>
public static class CustomCodeBridge
{
    /// <summary>The version of the booth API that pages are written against.</summary>
    public const int ApiVersion = 1;

    /// <summary>The most copies one page may print at once.</summary>
    public const int MaxCopies = 10;

    /// <summary>The questions a page asks that mean something to the host, rather than to the booth's own
    /// machinery: the host loads the page behind the custom code screen, so only it can answer these.</summary>
    public static readonly IReadOnlySet<string> HostCommands = new HashSet<string>(StringComparer.Ordinal)
    {
        "ready", "get", "photos", "preview", "liveView", "stopLiveView", "next", "pageError",
    };

    /// <summary>Turns one command from the page into what the booth does. Pure: no machine, no screen, so all
    /// of it can be tested on a workstation. A failed step carries the message the page is answered with.</summary>
    public static BridgeStep Translate(string command, JsonElement args, Profile profile)
    {
        // A null command is read as an empty name, so it skips the host set and reaches the
        // default error instead of throwing.
        ArgumentNullException.ThrowIfNull(profile);
        var name = command ?? "";

        // Questions the host answers for itself
        if (HostCommands.Contains(name)) return BridgeStep.Host(name);

        // Host commands have already returned above, so none of them reach this switch or its
        // default error.
        switch (name)
        {
            case "chooseDesign":
            {
                var id = Str(args, "id");
                // Id is null when the argument is missing or is an object, array or JSON null, and
                // that fails like an unknown design. The list of keys shows the page author what
                // is valid.
                return id != null && profile.StripDesigns.ContainsKey(id)
                    ? BridgeStep.Run(new BoothAction { Type = ActionType.SelectStripDesign, Target = id })
                    : BridgeStep.Fail($"No strip design \"{id}\". Designs: " + List(profile.StripDesigns.Keys));
            }

            case "chooseFilter":
            {
                var id = Str(args, "id");
                // The failure list comes from FilterIds, so it offers "none" alongside the
                // profile's own filters.
                return profile.OffersFilter(id)
                    ? BridgeStep.Run(new BoothAction { Type = ActionType.SelectFilter, Target = id! })
                    : BridgeStep.Fail($"No filter \"{id}\". Filters: " + List(FilterIds(profile)));
            }

            case "chooseAiLook":
            {
                // An empty id goes back to no look.
                var id = Str(args, "id");
                // A missing id or a JSON null also reads as null here, so chooseAiLook(null)
                // clears the look too.
                if (string.IsNullOrEmpty(id))
                    return BridgeStep.Run(new BoothAction { Type = ActionType.SelectAiFilter, Target = "" });

                var look = profile.FindAiFilter(id);
                // A look that exists but is disabled fails like an unknown one. The target is
                // look.Id, the stored id, rather than the spelling the page sent.
                return look is { Enabled: true }
                    ? BridgeStep.Run(new BoothAction { Type = ActionType.SelectAiFilter, Target = look.Id })
                    : BridgeStep.Fail($"No AI look \"{id}\". AI looks: " + List(AiLooks(profile).Select(l => l.Id)));
            }

            case "capture":
                return BridgeStep.Run(new BoothAction { Type = ActionType.TriggerCapture });

            case "retake":
            {
                // The page counts photos from zero, the booth from one.
                var index = Int(args, "index");
                // A missing or negative index fails, and so does one that is not a whole JSON
                // number, such as "1" or 1.5. Index 0 marks photo 1 for retake, then a capture is
                // run right after it.
                return index is >= 0
                    ? BridgeStep.Run(
                        new BoothAction { Type = ActionType.RetakePhotos, Target = PhotoSelection.ForPhoto(index.Value + 1) },
                        new BoothAction { Type = ActionType.TriggerCapture })
                    : BridgeStep.Fail("retake needs the photo's index, starting at 0");
            }

            case "pay":
            {
                var priceId = Str(args, "priceId");
                var price = profile.PaymentOptions.FindCustomPrice(priceId);
                if (price == null)
                    return BridgeStep.Fail($"No price \"{priceId}\". Prices: " +
                        List(profile.PaymentOptions.CustomPrices.Select(p => p.Id)));
                // A zero or negative price is refused so no payment session starts for nothing.
                // BoothSection leaves those prices out of the prompt for the same reason.
                if (price.Amount <= 0m)
                    return BridgeStep.Fail($"The price \"{price.Name}\" is $0, so there is nothing to charge.");

                // The booth starts the payment for this price itself.
                return BridgeStep.Run(new BoothAction
                {
                    Type = ActionType.BeginPaymentSession,
                    PriceId = price.Id,
                });
            }

            case "text":
            {
                // The number arrives as the digits typed. The country comes from the booth's own setting: a
                // page cannot pick one.
                var phone = Str(args, "phone") ?? "";
                // An empty international number and one too short for the booth's country are both
                // refused with the same message.
                var international = CountryCodes.International(profile.Messaging.PhoneCountry, phone);
                if (international.Length == 0 || !CountryCodes.IsComplete(profile.Messaging.PhoneCountry, phone))
                    return BridgeStep.Fail("That phone number isn't complete");

                // This is built by hand rather than with Run because it carries the recipient and
                // the repost answer. Repost is true only for a JSON true, so "true" or 1 counts as
                // no.
                return new BridgeStep
                {
                    Recipient = international,
                    Repost = Bool(args, "repost"),
                    Actions = new[] { new BoothAction { Type = ActionType.TriggerDelivery, Target = "Sms" } },
                };
            }

            case "email":
            {
                // Surrounding spaces are trimmed before the shape check. A number argument arrives
                // as its raw text and fails the check.
                var address = Str(args, "address")?.Trim() ?? "";
                if (!EmailShape.IsMatch(address))
                    return BridgeStep.Fail("That email address doesn't look right");

                return new BridgeStep
                {
                    Recipient = address,
                    Actions = new[] { new BoothAction { Type = ActionType.TriggerDelivery, Target = "Email" } },
                };
            }

            case "print":
            {
                // Copies default to 1 when missing, and also when not a whole JSON number, so "2"
                // or 2.5 prints one copy. 0 and 11 fail.
                var copies = Int(args, "copies") ?? 1;
                if (copies is < 1 or > MaxCopies)
                    return BridgeStep.Fail($"Copies must be 1 to {MaxCopies}");

                // Sets the print amount first, then prints.
                return BridgeStep.Run(
                    new BoothAction { Type = ActionType.SetPrintAmount, Value = copies.ToString(CultureInfo.InvariantCulture) },
                    new BoothAction { Type = ActionType.TriggerPrint });
            }

            case "set":
            {
                // The name is cleaned the way the page reads it back.
                var valueName = SessionValueCatalog.CleanName(Str(args, "name"));
                // The trimmed name is checked after cleaning, so a name made only of characters
                // that cleaning removes fails here.
                return valueName.Length == 0
                    ? BridgeStep.Fail("set needs a name")
                    : BridgeStep.Run(new BoothAction
                    {
                        Type = ActionType.SaveValue,
                        Target = valueName,
                        // The value arrives as it was written
                        Value = Str(args, "value") ?? "",
                    });
            }

            case "goTo":
            {
                var wanted = Str(args, "screen");
                // The id must match exactly, but a name matches ignoring case. Hidden and
                // second-screen screens are never chosen, and the first match wins.
                var screen = profile.Screens.FirstOrDefault(s =>
                    !s.Hidden && !s.SecondScreen &&
                    (s.Id == wanted || string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)));
                return screen != null
                    ? BridgeStep.Run(new BoothAction { Type = ActionType.GoToScreen, Target = screen.Id })
                    : BridgeStep.Fail($"No screen \"{wanted}\". Screens: " + List(ScreenNames(profile)));
            }

            case "finish":
                return BridgeStep.Run(new BoothAction { Type = ActionType.ReturnToIdle });

            default:
                // The original command is quoted, so a null one shows as empty quotes.
                return BridgeStep.Fail($"The booth has no command \"{command}\"");
        }
    }

    /// <summary>Every filter id a page may name, the original ("none") included.</summary>
    public static IEnumerable<string> FilterIds(Profile profile) =>
        new[] { "none" }.Concat(
            profile.Filters.Keys.Where(k => !Profile.IsOriginalFilter(k)));

    /// <summary>One resolved Media Library item: the url the page uses as its src, a name to show
    /// guests, and whether it is a video.</summary>
    public static IEnumerable<object> Media(Profile profile) =>
        profile.Media.Select(m => new
        {
            id = m.Id,
            name = m.Name,
            url = MediaUrl(m),
            video = !MediaLibrary.IsImage(m),
        });

    /// <summary>The src a page uses for one media item.</summary>
    public static string MediaUrl(MediaItem item) => "media/" + Uri.EscapeDataString(Path.GetFileName(item.File));

    /// <summary>The AI looks a page may ask for by id: only the enabled ones.</summary>
    public static IEnumerable<AiFilter> AiLooks(Profile profile) => profile.AiFilters.Where(f => f.Enabled);

    /// <summary>The screens a page may go to, by name, or by id where a screen has no name.</summary>
    public static IEnumerable<string> ScreenNames(Profile profile) =>
        profile.Screens.Where(s => !s.Hidden && !s.SecondScreen && s.CustomCode == null)
            .Select(s => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name);

    /// <summary>
    /// "(none)" keeps an error from ending in a bare "Designs: " when the list is empty.
    /// </summary>
    private static string List(IEnumerable<string> items)
    {
        var list = items.ToList();
        return list.Count == 0 ? "(none)" : string.Join(", ", list);
    }

    // A string, number or true/false argument as text; anything else is null.
    private static string? Str(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Only JSON numbers that fit an Int32 with no fraction count. Strings, 1.5 and very large
    /// values give null.
    /// </summary>
    private static int? Int(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// Only a literal JSON true counts. Missing, false, strings and numbers all give false.
    /// </summary>
    private static bool Bool(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.True;

    // A rough check: something@something.something
    private static readonly Regex EmailShape = new(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.CultureInvariant);
}
