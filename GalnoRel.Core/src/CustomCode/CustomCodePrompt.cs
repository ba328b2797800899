using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.CustomCode;

/// <summary>The instructions copied onto the clipboard, so the host can ask an AI for a page about this
/// booth.</summary>
public static class CustomCodePrompt
{
    /// <summary>The write-up a screen carries when the designs, filters, AI looks or prices it copied no
    /// longer match the booth.</summary>
    public const string StaleWarningKey = "custom-code-instructions-stale";

    /// <summary>The whole prompt: what the booth is, the rules a page has to play by, this booth's own ids,
    /// and a line for the host to fill in.</summary>
    public static string Build(Profile profile)
    {
        // Profile is required. Display, PaymentOptions and the other sections are read without
        // null checks.
        ArgumentNullException.ThrowIfNull(profile);

        // The page is asked for the booth's own screen size.
        var w = profile.Display.ResolutionWidth;
        // A square screen counts as landscape, and 1080 x 1920 reads as portrait.
        var h = profile.Display.ResolutionHeight;
        var sb = new StringBuilder();

        sb.AppendLine($"You are writing one page for a GalnoRel photo booth. It runs full screen on a {w} x {h} {(h > w ? "portrait" : "landscape")} touch screen.");
        sb.AppendLine();
        sb.AppendLine("RULES");
        sb.AppendLine("- One HTML file. CSS and JavaScript go inside it. No links to other websites, fonts or libraries: the booth may have no internet, and outside links are blocked.");
        sb.AppendLine("- Add <script src=\"booth-api.js\"></script> in <head>. Use only window.booth to work the booth.");
        sb.AppendLine("- Every booth call returns a Promise. Wrap calls in try/catch and show the error message to the guest.");
        sb.AppendLine("- Touch only: big buttons, no hover effects, no right-click, no keyboard. Draw your own number pad for phone numbers.");
        sb.AppendLine("- Keep animations light (CSS transforms and opacity). The booth PC runs all night.");
        sb.AppendLine("- Size everything with vw/vh so it fills the screen exactly, with no scrolling.");
        sb.AppendLine("- Pictures and videos: only the Media files listed below, by the src given (for example <img src=\"media/logo.png\">). No other files exist on the booth.");
        sb.AppendLine("- Use the ids below exactly as written. If I later paste an updated THIS BOOTH list, use the new ids from then on.");
        sb.AppendLine("- When the guest is done, call booth.finish().");
        sb.AppendLine();
        // This is the same text that Fingerprint hashes, so the ids in the prompt are exactly the
        // ones the stale check compares.
        sb.Append(BoothSection(profile));
        sb.AppendLine();
        // The version comes from the bridge, and it also feeds the fingerprint, so raising it
        // marks every copied screen stale.
        sb.AppendLine($"COMMANDS (booth API version {CustomCodeBridge.ApiVersion})");
        sb.AppendLine("await booth.ready()            -> { designs, filters, aiLooks, media, prices, screens, values, photoCount, screen: { width, height } }");
        sb.AppendLine("await booth.chooseDesign(id)   pick the strip design");
        sb.AppendLine("await booth.chooseFilter(id)   pick the filter (the live view shows it)");
        sb.AppendLine("await booth.chooseAiLook(id)   pick the AI look every photo is sent through (null for none)");
        sb.AppendLine("await booth.liveView(imgElement)   show the camera in an <img>; booth.stopLiveView() to stop");
        sb.AppendLine("await booth.capture()          take the next photo now (run your own countdown first) -> { index, url, remaining }");
        sb.AppendLine("await booth.retake(index)      take photo number index again (0 = first)");
        sb.AppendLine("await booth.photos()           -> [url, ...]");
        sb.AppendLine("await booth.preview()          -> image url of the strip as it will print");
        sb.AppendLine("await booth.pay(priceId)       -> { approved, amount }  (use a price id from the list above)");
        sb.AppendLine("await booth.text(phone, { repost })   text the strip; phone is the digits typed; repost is the guest's \"OK to repost\" answer");
        sb.AppendLine("await booth.email(address)");
        // The range comes from MaxCopies so the prompt and the print check agree.
        sb.AppendLine($"await booth.print(copies)      1 to {CustomCodeBridge.MaxCopies}");
        sb.AppendLine("await booth.set(name, value) / await booth.get(name)   saved values");
        sb.AppendLine("await booth.goTo(screenName) / booth.next() / booth.finish()");
        sb.AppendLine();
        sb.AppendLine("If nobody touches the screen for a while, or the page hits an error, the booth leaves the page by itself.");
        sb.AppendLine();
        sb.AppendLine("WHAT I WANT");
        sb.Append("(Describe your screen here.)");
        return sb.ToString();
    }

    /// <summary>The booth's own ids, in one place so the prompt and the "instructions have changed" warning
    /// can never disagree about what those ids are.</summary>
    public static string BoothSection(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var sb = new StringBuilder();
        sb.AppendLine("THIS BOOTH");
        // Any change to the wording or order of these lines changes the fingerprint and marks
        // every screen with copied instructions as stale.
        sb.AppendLine("Strip designs (id): " + Join(profile.StripDesigns.Keys));
        // Ids other than "none" come from Filters.Keys, so the lookup finds them.
        sb.AppendLine("Filters (id: name): " + Join(CustomCodeBridge.FilterIds(profile).Select(id => id + ": " + (Profile.IsOriginalFilter(id) ? "Original" : profile.Filters[id]))));
        sb.AppendLine("AI looks (id: name): " + Join(CustomCodeBridge.AiLooks(profile).Select(l => l.Id + ": " + l.Name)));
        // Amounts use the invariant culture, so 5 is written as $5.00 on any machine and the hash
        // does not vary with locale.
        sb.AppendLine("Prices (id: name, amount): " + Join(profile.PaymentOptions.CustomPrices
            .Where(p => p.Amount > 0m)
            .Select(p => $"{p.Id}: {p.Name}, ${p.Amount.ToString("0.00", CultureInfo.InvariantCulture)}")));
        sb.AppendLine("Media (id: name -> use as src): " + Join(profile.Media.Select(m =>
            $"{m.Id}: {m.Name} -> {CustomCodeBridge.MediaUrl(m)}{(MediaLibrary.IsImage(m) ? "" : " (video)")}")));
        sb.AppendLine("Screens: " + Join(CustomCodeBridge.ScreenNames(profile)));
        sb.AppendLine("Saved values: " + Join(SessionValueCatalog.For(profile).Select(v => v.Name)));
        sb.AppendLine("Photos per session: " + profile.Session.PhotoCount.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>A short hash of the API version and the booth's ids, to tell when copied instructions no
    /// longer match.</summary>
    public static string Fingerprint(Profile profile) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            CustomCodeBridge.ApiVersion + "\n" + BoothSection(profile))))[..16];

    /// <summary>Whether a screen's page was written against a booth that no longer looks like this one. A
    /// screen whose instructions have never been copied is never stale.</summary>
    public static bool IsStale(Profile profile, Screen screen) =>
        screen.CustomCode?.CopiedFingerprint is { } copied && copied != Fingerprint(profile);

    public static IEnumerable<ScreenWarning> Warnings(Profile profile, Screen screen)
    {
        // Any change in BoothSection trips this, including media, screens, saved values and photo
        // count, not only the things the message names.
        if (IsStale(profile, screen))
            yield return new ScreenWarning(StaleWarningKey,
                "This booth's designs, filters, AI looks or prices changed since the instructions were copied. " +
                "Edit code, copy them again and paste them into your chat.");
    }

    private static string Join(IEnumerable<string> items)
    {
        // This is the same rule as the bridge's List, so an empty group reads "(none)" in both
        // places.
        var list = items.ToList();
        return list.Count == 0 ? "(none)" : string.Join(", ", list);
    }
}
