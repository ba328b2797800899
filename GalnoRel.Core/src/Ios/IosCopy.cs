using System.Linq;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Ios;

/// <summary>Makes an iOS profile from a Windows one, keeping a chosen set of areas and clearing the rest.</summary>
public static class IosCopy
{
    /// <summary>The things Copy can move, for the dialog's checkboxes, in the order it makes them.</summary>
    /// <remarks>
    /// The screens come first because they are the booth, and they carry their own buttons
    /// and Booth Rules so a screen and the things it does are one choice.
    /// </remarks>
    public static IReadOnlyList<IosCopyAreaInfo> Describe(Profile p)
    {
        // Only the profile is checked. The areas are described from whatever it holds, so empty
        // lists come out as "0 screens" and the like.
        ArgumentNullException.ThrowIfNull(p);

        // Lists the enabled capture kinds for the current session, in lower case. When none are
        // enabled this is empty and the row falls back to a generic line.
        var enabled = string.Join(", ", p.CaptureModes.EnabledKindsFor(p.Session)
                                         .Select(k => p.CaptureModes.LabelOf(k).ToLowerInvariant()));

        // The rows are listed in the same order as IosCopyArea. The dialog shows them in this
        // order.
        return
        [
            new(IosCopyArea.Screens,    "Screens and designs",     Count(p.Screens.Count, "screen") + ", with their buttons and booth rules"),
            new(IosCopyArea.PhotoStrip, "Photo strip",             Count(p.StripDesigns.Count, "saved design")),
            new(IosCopyArea.Filters,    "Filters and AI looks",    Count(p.Filters.Count, "filter") + ", " + Count(p.AiFilters.Count, "AI look")),
            new(IosCopyArea.Session,    "Session",                 enabled.Length == 0 ? "What a guest can make" : enabled),
            new(IosCopyArea.Prices,     "Prices and discount codes", (p.PaymentOptions.Enabled ? "Charges" : "Free") + ", " + Count(p.PaymentOptions.DiscountCodes.Count, "code")),
            new(IosCopyArea.Delivery,   "Text and email",          Count(p.DeliveryChannels.Count, "channel") + ", with their keys"),
            new(IosCopyArea.GuestPage,  "Guest page",              "The microsite and the guest gallery"),
            new(IosCopyArea.Bookings,   "Bookings",                Count(p.Activity.Windows.Count, "booked event")),
            new(IosCopyArea.Cloud,      "Cloud storage",           p.Cloud.Enabled ? "On, with the monitor page" : "Off"),
        ];
    }

    /// <summary>What the copy will leave out or change, worked out against the copied profile.</summary>
    public static IReadOnlyList<IosCopyNote> Notes(Profile source, IReadOnlySet<IosCopyArea> areas, IosDevice device, bool portrait)
    {
        ArgumentNullException.ThrowIfNull(source);
        var notes = new List<IosCopyNote>();
        var (w, h) = device.Pixels(portrait);

        if (areas.Contains(IosCopyArea.Screens))
        {
            // The pixel count is what the operator sees in the field, but it is the ratio
            // that decides whether artwork reflows or distorts. Two devices in the same
            // shape at slightly different densities would otherwise earn a warning that
            // cannot be acted on, so within one percent the screens count as porting clean.
            var (sw, sh) = (source.Display.ResolutionWidth, source.Display.ResolutionHeight);
            // This only runs when the pixels differ. An exact match adds no note at all.
            if (sw != w || sh != h)
            {
                // Math.Max guards a zero source height. Example: 1600 × 1200 on a 2048 × 1536
                // device gives 1.333 against 1.333, so the screens just scale. 1920 × 1080 gives
                // 1.778, which is about 33% off, so they stretch.
                double sourceRatio = sw / (double)Math.Max(1, sh), iosRatio = w / (double)h;
                notes.Add(Math.Abs(sourceRatio - iosRatio) / iosRatio < 0.01
                    ? new(IosCopyNoteKind.Check, $"Screens are {sw} × {sh}",
                          $"Same shape as the {device.Name}, so they scale up or down to {w} × {h} and keep their look.")
                    : new(IosCopyNoteKind.Check, $"Screens are {sw} × {sh}, the {device.Name} is {w} × {h}",
                          $"Buttons keep their places, but designs stretch to the new shape until you redraw them at {w} × {h}. The iOS check in Studio lists each one."));
            }

            // Custom Code screens are only counted when the screens are kept. Cleared screens
            // carry none.
            int custom = source.Screens.Count(s => s.CustomCode is not null);
            if (custom > 0)
                notes.Add(new(IosCopyNoteKind.Check, Count(custom, "Custom Code screen") + " won't run on iOS yet",
                    "They are copied, and the iPad walks past them as if they were hidden."));
        }

        // This note is added whatever the chosen areas, because MakeIos always empties the profile
        // keybinds and each screen's keybinds. The count therefore covers both.
        int removedBinds = source.Keybinds.Count + source.Screens.Sum(s => s.Keybinds.Count);
        if (removedBinds > 0)
            notes.Add(new(IosCopyNoteKind.LeftOut, Count(removedBinds, "keybind") + " left out",
                "An iPad has no keyboard keys or cabinet buttons."));

        // MakeIos always turns this off, so the note does not depend on the areas.
        if (source.SessionRecording.Enabled)
            notes.Add(new(IosCopyNoteKind.LeftOut, "Session recording left out", "It is a Windows plugin for now."));

        // The key warning only applies when delivery is kept. Otherwise Clear empties the channels
        // and messaging.
        if (areas.Contains(IosCopyArea.Delivery) && ProfileIntegrations.HasCredentials(source))
            notes.Add(new(IosCopyNoteKind.Check, "Account keys are copied",
                "The iOS profile holds the same Twilio, email and cloud keys as this one. Treat it the same way."));

        if (!areas.Contains(IosCopyArea.Cloud))
            notes.Add(new(IosCopyNoteKind.Check, "No cloud storage",
                "Publishing to a device needs your R2 bucket. Set it later under Delivery > Cloud storage."));

        if (source.PaymentOptions.Enabled && areas.Contains(IosCopyArea.Prices))
            notes.Add(new(IosCopyNoteKind.OnDevice, "Card reader",
                "Tap to Pay (iPhone) or a Bluetooth reader is picked on the device. Prices and codes come across."));

        // Print and Printers are reset by MakeIos whatever is kept, so this note is always added
        // when printing is on.
        if (source.PrintOptions.Enabled)
            notes.Add(new(IosCopyNoteKind.OnDevice, "Printer",
                "AirPrint, or a DNP through Print relay, is picked on the device. Printer swap and cut nudges stay on Windows."));

        // These two notes are always added.
        notes.Add(new(IosCopyNoteKind.OnDevice, "Camera", "The front, back or USB-C camera is picked on the device."));
        notes.Add(new(IosCopyNoteKind.OnDevice, "Exit button and unattended start", "Guided Access locks the iPad to the booth instead."));

        return notes;
    }

    /// <summary>Copies the chosen areas from one profile onto another, which must not exist yet.</summary>
    /// <returns>The new profile directory.</returns>
    public static string Copy(string sourceDirectory, string iosRoot, string name, IReadOnlySet<IosCopyArea> areas, IosDevice device, bool portrait)
    {
        // The source directory is only read. All clearing happens on the duplicate, with its media
        // already copied.
        string target = ProfileStorage.DuplicateProfile(sourceDirectory, name, copyIntegrationCredentials: true, intoRoot: iosRoot);
        try
        {
            var copied = ProfileLoader.Load(target);

            // Every area left out of the set is cleared. An empty set leaves a copy with every
            // area reset.
            foreach (var area in Enum.GetValues<IosCopyArea>().Where(a => !areas.Contains(a)))
                Clear(copied, area);

            // This must come after Clear. Blank screens made for a cleared Screens area then lose
            // their keybinds too.
            MakeIos(copied, device, portrait);
            ProfileLoader.Save(copied, target);
        }
        catch
        {
            // A half-made profile would load as a blank booth and dare the operator to
            // trust it. Take it away before the error reaches them.
            try { Directory.Delete(target, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // A bare throw keeps the original error. Failures to delete are swallowed so they
            // cannot replace it.
            throw;
        }
        return target;
    }

    /// <summary>Makes a Windows profile run on iOS.</summary>
    /// <remarks>
    /// It sets the platform and the display for the device, and a blank provider block for
    /// each slot. An empty block is the value a copy is meant to have, because what the booth
    /// does is resolved on the device from the one it is holding.
    /// </remarks>
    public static void MakeIos(Profile profile, IosDevice device, bool portrait)
    {
        ArgumentNullException.ThrowIfNull(profile);

        profile.Platform = "ios";
        IosDevices.Apply(profile.Display, device, portrait);

        profile.Payment = new();
        profile.Camera = new();
        profile.CameraTuning = new();
        profile.Audio = new();
        profile.Print = new();
        profile.Printers = new();
        profile.Hardware = new();
        profile.Keybinds = [];
        // Screens carry their own keybinds, apart from the profile's.
        foreach (var screen in profile.Screens) screen.Keybinds = [];

        profile.SessionRecording.Enabled = false;
        profile.Security.ShowExitButton = false;
    }

    private static void Clear(Profile p, IosCopyArea area)
    {
        switch (area)
        {
            case IosCopyArea.Screens:
                // The blank screens, so the copy does not carry the source booth's art along
                // without the buttons that give it meaning.
                var blank = ProfileStorage.CreateBlank(p.Id, p.Name);
                p.Screens = blank.Screens;
                p.StartScreenId = blank.StartScreenId;
                // Both this case and GuestPage reset the guest gallery. It therefore survives only
                // when both areas are kept.
                p.GuestGallery = new();
                break;
            case IosCopyArea.PhotoStrip:
                p.StripLayout = new();
                p.StripDesigns = [];
                p.StripLayoutDesignName = null;
                break;
            case IosCopyArea.Filters:
                p.Filters = [];
                p.CustomFilters = [];
                p.AiFilters = [];
                p.Ai = new();
                break;
            case IosCopyArea.Session:
                p.Session = new();
                p.CaptureModes = new() { Initialized = true };
                p.LiveView = new();
                p.Framing = new();
                break;
            case IosCopyArea.Prices:
                // A cleared Prices area leaves the copy charging nothing.
                p.PaymentOptions = new() { Enabled = false };
                break;
            case IosCopyArea.Delivery:
                p.DeliveryChannels = [];
                p.Messaging = new();
                break;
            case IosCopyArea.GuestPage:
                p.Microsite = new();
                p.GuestGallery = new();
                break;
            case IosCopyArea.Bookings:
                p.Activity = new();
                break;
            case IosCopyArea.Cloud:
                p.Cloud = new();
                p.Monitor = new();
                break;
        }
    }

    /// <summary>
    /// Only exactly 1 stays singular, so 0 reads "0 screens".
    /// </summary>
    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
}
