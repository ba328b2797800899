namespace GalnoRel.Core.Models;

/// <summary>
/// What a reaction's step does, as one short line for the editor.
/// </summary>
public static class ActionSummary
{
    /// <summary>
    /// The step, as the sentence the editor shows beside it.
    /// </summary>
    public static string Detail(BoothAction action, Profile profile, Screen? screen)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(profile);
        // The countdown and capture lines always describe the profile's default kind, whatever an
        // earlier step in the chain picks.
        SessionKind kind = profile.CaptureModes.EffectiveDefault;
        CaptureModeSettings settings = profile.CaptureModes.Resolve(kind, profile.Session);
        // The payment guards are tried in order: a price rule, then a custom price id, then a
        // fixed amount, then the Payment page price. A step carrying both Price and PriceId reads
        // as the price rule.
        return action.Type switch
        {
            ActionType.GoToScreen => ScreenName(action.Target),
            ActionType.BeginPaymentSession when action.Price is not null =>
                Price(action.Price),
            ActionType.BeginPaymentSession when action.PriceId is not null =>
                CustomPrice(action.PriceId),
            ActionType.BeginPaymentSession when action.Amount is decimal amount =>
                "$" + SessionValueNumbers.Money(amount),
            ActionType.BeginPaymentSession =>
                profile.PaymentOptions.PriceFor(kind) is decimal page
                    ? "$" + SessionValueNumbers.Money(page) + ", the Payment page price"
                    : "The Payment page price (none set)",
            ActionType.ConfirmVend => "Takes the approved payment",
            ActionType.CloseSession => "Ends the visit",
            ActionType.SelectFilter => Filter(action.Target),
            ActionType.SelectStripDesign =>
                string.IsNullOrWhiteSpace(action.Target) ? "The default print design" : action.Target,
            ActionType.StartCountdown => settings.FrameCount > 1
                ? $"{Seconds(settings.DelayBeforeFirstMs)} first, then "
                  + $"{Seconds(settings.DelayBetweenMs)} between"
                : Seconds(settings.DelayBeforeFirstMs),
            ActionType.TriggerCapture => CaptureModes.IsVideo(kind)
                ? "Records the clip"
                : settings.CaptureMode == CaptureMode.OneCountdownThenBurst
                    ? $"{settings.FrameCount} frames in a burst"
                    : "One shot, retaken on a miss",
            ActionType.TriggerPrint => Printer(action.Target),
            ActionType.TriggerDelivery => Delivery(action.Target, action.Send),
            ActionType.ReturnToIdle => "Ends the visit, back to the start",
            ActionType.ChoosePrintCount => "Asks how many prints",
            ActionType.ShowOverlay => string.IsNullOrWhiteSpace(action.Target)
                ? "Hides the asset overlay"
                : screen?.Overlays.FirstOrDefault(o =>
                        string.Equals(o.Id, action.Target, StringComparison.Ordinal)) is { } overlay
                    ? string.IsNullOrWhiteSpace(overlay.Name) ? overlay.Id : overlay.Name
                    : "'" + action.Target + "' is not on this screen",
            ActionType.SelectCaptureMode =>
                Enum.TryParse(action.Target, true, out SessionKind chosen)
                    ? CaptureModes.NameOf(chosen)
                    : "The guest picks",
            ActionType.SelectAiFilter => AiLook(action.Target),
            ActionType.WaitForAi => "Until the AI looks are back",
            ActionType.RetakePhotos =>
                PhotoSelection.Describe(action.Target) + (action.ReturnHere ? ", then back here" : ""),
            ActionType.AskForNumber => Ask(action.Number),
            ActionType.AskToConfirm => Check(action.Number),
            ActionType.SubmitForm => "Checks and saves the form",
            ActionType.Wait => Seconds(action.WaitMs),
            ActionType.SaveValue => string.IsNullOrWhiteSpace(action.Target)
                ? "No name yet"
                : action.Target + " = " + action.Value,
            ActionType.SetPrintAmount => string.IsNullOrWhiteSpace(action.Target)
                ? $"{action.Value} {(action.PrintUnit == PrintCountUnit.Sheets ? "sheets" : "prints")}"
                : "From " + action.Target,
            ActionType.AskForDiscountCode =>
                profile.PaymentOptions.DiscountCodesEnabled
                    ? "The guest types a code"
                    : "Discount codes are off under Payment",
            ActionType.PlaySound => Sound(action),
            ActionType.StopSound => "Stops the sound",
            ActionType.RecordAudio => action.Seconds > 0 ? $"{action.Seconds} s" : "Until stopped",
            ActionType.StopAudioRecording => "Stops recording audio",
            ActionType.StartRecording => "Starts recording the visit",
            ActionType.StopRecording => "Stops recording the visit",
            ActionType.UploadSessionVideo => "To the guest's page",
            // An If answers a question; here is what the question is, in the
            // word a guest reads it as.
            ActionType.If or ActionType.OtherwiseIf => RuleText.Describe(action.When, profile),
            ActionType.Otherwise => "When nothing above is true",
            ActionType.EndIf => "Closes the If",
            // Unknown to this build: and a step this build cannot run must not
            // read like one it can.
            _ => "Not supported by this version",
        };

        string ScreenName(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "No screen picked";
            Screen? found = profile.FindScreen(id);
            if (found is null)
                return "'" + id + "' is not a screen";
            // A screen with a blank name is shown by its id.
            return string.IsNullOrWhiteSpace(found.Name) ? found.Id : found.Name;
        }

        // A filter's name — and, for one that is no longer there, not its id:
        // a 'my-…' id only ever came from a filter somebody made, so what reads
        // here should say as much.
        string Filter(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "The original photo";
            // Filters are looked up in order: the profile's filter names first, then a custom
            // filter FindCustomFilter finds (shown as off), then the 'my-' id test, then the bare
            // id.
            if (profile.Filters.TryGetValue(id, out string? name))
                return name;
            string? forgotten = profile.FindCustomFilter(id)?.Name;
            // A found custom filter with an empty name falls through to the id checks.
            return forgotten is { Length: > 0 } ? forgotten + " (off under Filters)"
                : id.StartsWith("my-", StringComparison.OrdinalIgnoreCase) ? "A filter that was deleted (" + id + ")"
                : id;
        }

        string Printer(string? name)
        {
            BoothPrinter? printer = profile.Printers.Find(name);
            // No printer found reads as the default printer.
            return printer is not null ? printer.DisplayName : "The default printer";
        }

        string AiLook(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "No AI look";
            // Ids match case-sensitively, so "Look" and "look" are different looks.
            AiFilter? look = profile.AiFilters.FirstOrDefault(
                f => string.Equals(f.Id, id, StringComparison.Ordinal));
            // A look the profile does not carry any more is described by its id,
            // because there is nothing else to describe it by.
            return look is not null && !string.IsNullOrWhiteSpace(look.Name) ? look.Name : id;
        }

        string Price(PriceRule rule)
        {
            // A named label stands in for the number it will produce.
            return string.IsNullOrWhiteSpace(rule.ValueName)
                ? "Priced from a saved value (none picked)"
                : "Priced from " + rule.ValueName;
        }

        string CustomPrice(string id)
        {
            CustomPrice? price = profile.PaymentOptions.FindCustomPrice(id);
            // A button kept after the price it ran on was taken away: described the
            // way a filter that has gone is, rather than as the generated id.
            return price is not null
                ? price.DisplayName + ", $" + SessionValueNumbers.Money(price.Amount)
                : id.Length == 0 ? "A custom price (none picked)" : "A custom price that is no longer on the Payment page";
        }

        // For example, Minimum 1, Maximum 10 and SaveAs "copies" give "1 to 10, saved as copies".
        static string Ask(NumberPrompt? prompt) => prompt is null ? "A number"
            : $"{prompt.Minimum} to {prompt.Maximum}"
              + (string.IsNullOrWhiteSpace(prompt.SaveAs) ? "" : ", saved as " + prompt.SaveAs);

        // A null or empty title reads as "Yes or no".
        static string Check(NumberPrompt? prompt) => prompt?.Title is { Length: > 0 } title
            ? "\"" + prompt.Title + "\"" : "Yes or no";

        // Only the file name is shown: "sounds/ding.wav" with Loop set reads "ding.wav, looped".
        static string Sound(BoothAction action)
            => string.IsNullOrWhiteSpace(action.Target)
                ? "No sound chosen yet"
                : System.IO.Path.GetFileName(action.Target) + (action.Loop ? ", looped" : "");

        // For example, Gif by "email" reads "GIF of the photos by email". Any other content value
        // reads "Photos".
        static string Delivery(string? target, DeliveryContent content) => content switch
        {
            DeliveryContent.SessionVideo => "Session video",
            DeliveryContent.Gif => "GIF of the photos",
            _ => "Photos",
        } + " by " + (string.IsNullOrWhiteSpace(target) ? "(no way picked)" : target);
    }

    /// <summary>A time the way this page shows times: 800, 1200.</summary>
    internal static string Seconds(int ms) => $"{(double)ms / 1000:0.##} s";
}
