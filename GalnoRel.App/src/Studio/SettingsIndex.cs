/*
 * A fixed catalogue of the setting labels each studio screen draws, answered by screen name
 * without looking at any visual tree. Untabbed screens sit in Whole as one label list, and tabbed
 * screens sit in Tabbed as (tab, labels) pairs. LabelsByPage merges both into one flat list per
 * screen; SettingLinks uses it to check whether a quoted label really exists on the screen a link
 * opens. Labels and TabOf answer per tab for tabbed screens, and AlsoFoundBy adds extra search
 * words for a few labels. Every lookup ignores case, and an unknown screen or label gives an empty
 * list or null instead of throwing.
 */
namespace GalnoRel.App.Studio;

/// <summary>
/// Which settings a studio screen shows.
///
/// A search is answered from this list rather than from the screens' visual
/// trees, so a setting added to a screen needs to be recorded here to be found.
///
/// A tabbed screen is asked one tab at a time, so a setting is listed under the
/// tab it lives on.
/// </summary>
internal static class SettingsIndex
{
    /// Screens whose every part is on screen whenever it is open.
    private static readonly Dictionary<string, string[]> Whole = new(StringComparer.OrdinalIgnoreCase)
    {
        ["This booth"] = new[] { "Name and start screen", "Profile Id", "Name", "Description", "Start Screen", "Profile picture", "Saving", "Always save changes" },
        ["Session"] = new[] { "What a guest can make", "Default kind", "While counting", "When the shot is taken", "Font", "Font size", "Color", "Drawn as", "Say \"Photo 1 of 3\" while counting", "Return to the start after", "What guests see it called", "How the shots are taken", "Countdown before the first shot", "Gap between burst frames", "Countdown between shots", "Show each shot for", "Flash the screen when the shutter fires", "Flash lasts", "Flash color", "Hold each frame for", "Scale frames down to", "Send the animation to the guest, not a strip of its frames", "After the last shot, go to", "Countdown look", "Between guests", "Picture instead of the numbers", "Picture height", "Draw the numbers over it" },
        ["Sound"] = new[] { "Microphone and speaker", "Microphone", "Speaker" },
        ["Display & Booth"] = new[] { "Screen", "Diagonal", "Resolution width", "Resolution height", "Open the booth on", "Use a second screen", "Picture quality", "Design quality", "Screen design size", "Design size", "Aspect ratio", "Orientation", "Booth size", "Surround per side", "Panel glass", "Booth front face" },
        ["Photo Strip"] = new[] { "Designs", "Print sessions as photo strip designs", "Default print", "Duplicate", "Delete" },
        ["Delivery"] = new[] { "Delivery", "Messages", "Country code for phone numbers", "Text message", "Email subject", "Email message",
            "Show a notice when a guest types their details", "Notice text", "Delivery buttons", "Show a repost checkbox when a guest types their number",
            "Repost checkbox text", "Repost checkbox position", "Repost picture", "Repost text size", "Repost picture size",
            "Repost text color", "Checkbox color", "Guest data", "Venue name",
            "Delete guest details after", "Delete from this PC" },
        ["Cloud"] = new[] { "Cloud photos", "Send photos and status to the cloud", "Cloudflare R2 storage", "Account ID", "Bucket name",
            "Access Key ID", "Secret Access Key", "Public address", "Guest link", "What to send",
            "The photo strip", "The individual photos", "The GIF or boomerang",
            "The booth's live status (for monitoring)", "Form answers", "Keep a whole-event gallery",
            "Guests' phone numbers and emails", "Store them masked (recommended)", "Keep and upload", "Keep photos for", "Upload" },
        ["AI Setup"] = new[] { "AI filters", "Transform photos with AI", "Service", "Limits", "AI photos per event",
            "AI photos per day", "Give up on a photo after", "If a photo fails, try once more", "Keep-faces sentence",
            "Used so far on this PC", "Today", "This month", "A photo typically takes", "Ever" },
        ["Microsite"] = new[] { "Guest microsite", "Use my custom microsite", "Theme", "Browser tab name", "Background", "Card", "Text",
            "Accent", "Logo image URL", "Background image URL", "Content", "Photos", "The photo strip",
            "The individual photos", "The GIF / boomerang", "Let guests download", "Show a Share button", "Label",
            "Link (https://...)", "Solid button (off = plain link)", "Image URL" },
        ["Bookings"] = new[] { "Bookings", "Outside every booking", "Digital session price", "Closed headline", "Regular weekly hours", "Event name",
            "Client", "Starts", "Ends", "Strip design", "Start screen design for this event", "This event also sets the booth's trading hours",
            "Printing allowed during this event", "Days", "Printing allowed during these hours", "Use these hours",
            "Booked events", "Calendar" },
        ["Security"] = new[] { "Admin password", "Use an admin password on this profile", "Exit button", "Show the red exit button on the screens", "What the password protects",
            "Require the password to leave kiosk mode", "Require the password to open Studio" },
        ["Look & feel"] = new[] { "The booth's panels", "Font", "Key size", "Letter size", "Key corner radius", "Key color", "Key text color",
            "Background color", "Background image", "Prompt color", "Prompt size", "Typed-text box", "Typed text",
            "Panel width", "Panel color", "Panel image", "Behind the panel", "Border color", "Border thickness", "Corner radius", "Title color", "Title size", "Second line color", "Second line size",
            "Number color", "Number size", "Plus/minus size", "Plus/minus color", "Plus/minus text", "Confirm color",
            "Confirm text", "Cancel color", "Cancel text", "Button text size", "Touch keyboard", "Number picker", "Pop-ups" },
        ["Media"] = new[] { "Media library", "Add files…", "Copy id", "Remove" },
        ["Keybinds"] = new[] { "Every screen", "Add a key", "Where the key works", "Open this screen's Flow tab",
            "Edit their steps", "Keybinds", "Cabinet buttons", "Press a key", "Runs its own steps" },
        ["Guest gallery"] = new[] { "Guest gallery", "Offer a gallery screen", "Names", "Screen name", "When there is nothing yet",
            "Which photos", "Only the event that is running", "Most photos shown", "Photo size in the grid",
            "How it looks", "Background image", "Background color", "Text color",
            "What a guest can do with a photo", "Text it to me", "Email it to me", "Show a QR code",
            "Print it again", "Delete it", "Ask for the attendant password first",
            "The way out", "Button text", "Goes to" },
    };

    /// Screens that split their parts over tabs. A search is filtered to the
    /// parts whose tab is the one on screen, so a setting needs to be listed
    /// under its tab, not only under the screen.
    private static readonly Dictionary<string, (string Tab, string[] Labels)[]> Tabbed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Camera & Live View"] = new[]
        {
            ("Camera", new[] { "Test mode", "Camera", "Camera type", "Connected camera", "Camera settings", "Re-apply these if the camera reconnects", "Photo adjustments", "Capture size" }),
            ("Live view", new[] { "Live view", "Enable live view", "Mirror the preview", "Hide live view while printing", "Hide live view during capture", "Live view only when the booth needs it",
                "What live view costs", "Preview frame rate", "JPEG quality" }),
            ("Framing", new[] { "Framing", "Hold it to a shape", "Apply it to the photo, not just the preview", "Use the whole frame" }),
        },
        ["Print"] = new[]
        {
            ("Printer", new[] { "Prints", "This booth prints", "Printers", "Printer", "Paper left", "Prints on a full roll" }),
            ("Copies & reprints", new[] { "How prints come out", "Copies per print", "Maximum copies allowed", "Maximum prints per session", "Duplex (double-sided) printing",
                "Confirm before printing", "Confirm timeout", "Confirmation question", "Confirmation detail", "Yes button", "No button",
                "Sharpen amount", "Reprints", "Allow reprints", "Only offer the last" }),
            ("Printer swap", new[] { "Printer swap", "Swap printers when the paper runs low" }),
        },
        ["Payment"] = new[]
        {
            ("Reader", new[] { "Charging", "This booth charges for a session", "Payment terminal", "Reader", "Serial port", "Card reader", "Castles UPT1000F", "MDB level",
                "Cash", "Take bills", "Largest bill", "Bill over the price",
                "Bridge details", "Board details", "Product number", "Master mode",
                "Taking payment", "Charge the card", "Card reader is live", "Give up waiting for a card after",
                "Stripe QR", "Stripe restricted key", "Currency", "On the Stripe page", "After paying, open", "Test the key" }),
            ("Prices", new[] { "Prices", "Custom prices", "While the reader waits", "Cover the screen with a \"tap your card\" panel", "Headline", "Second line",
                "Panel color", "Text color" }),
            ("Discount codes", new[] { "Discount codes", "Accept discount codes" }),
            ("Bypass", new[] { "Bypass payment", "Bypass from the idle screen goes to" }),
        },
        ["Session Recording"] = new[]
        {
            ("Session recording", new[] { "Session recording", "Record the visit", "The video", "Shape", "Size", "Frames a second", "Longest recording",
                "Record sound", "Microphone", "Include sound in the guest's video", "Show a REC dot while recording",
                "Follow the guest's filter", "Camera", "Records from", "Getting it to guests", "Delete videos that were never uploaded or sent" }),
            ("Backup camera", new[] { "Backup camera", "Switch to a backup camera when the photo camera fails" }),
            ("Monitor controls", new[] { "Prices in your designs", "Change price from the monitor page", "Let the monitor page change prices", "Swap the strip from the monitor page",
                "Let the monitor page swap the strip" }),
        },
        ["Filters"] = new[]
        {
            ("Filters", new[] { "Filters", "Original", "Black & White", "Vivid", "Sepia", "Golden Hour", "Frost", "Faded Film", "Noir", "Soft Light", "Candy Pop", "Your filters", "New filter" }),
            ("AI looks", new[] { "AI filters", "Add AI filter", "Try on a photo...", "Prompt", "Keep the guest's face recognizable", "Reference pictures (optional)" }),
        },
        ["Monitoring"] = new[]
        {
            ("Phone app", new[] { "Phone app", "Pairing ID", "PIN", "Pair a phone", "Pair another phone", "Pairing ID and PIN", "Profiles from the phone", "Let Booth Monitor switch and upload profiles" }),
            ("Booth health", new[] { "Monitoring", "Booth health", "Unattended operation", "Health check every",
                "Go out of service when a device faults", "Check the printer before printing", "Auto-reconnect the camera after a dropout",
                "Guest messages", "Out-of-service headline", "Show a fault message for" }),
            ("Live web page", new[] { "Live web page", "Live monitor page", "Booth name", "Update the page every", "Look", "What the page shows",
                "Which screen the booth is on", "Uptime", "Camera", "Printer", "Card reader", "Prints since start, and left on the roll",
                "Last error and recent events", "Recent photos", "App version and license",
                "Control it from the monitor page", "Activate control panel", "Control PIN",
                "Put it on your website", "Where to paste it", "Copy embed code", "Open the page",
                "All my booths on one page", "Private link code", "Make a new private link", "Setting it up, start to finish" }),
            ("Phone alerts", new[] { "Phone alerts", "ntfy alerts", "ntfy topic", "Send a test alert", "What you get told about",
                "Don't repeat an alert within", "Put all the wording back to the defaults", "Writing the messages",
                "The camera, the printer and the paper", "Whether the booth is trading", "Payment and photos",
                "The camera or printer stops working", "The camera and printer come back",
                "The paper is nearly gone", "The paper is used up",
                "The booth stops taking sessions", "The booth starts taking sessions again",
                "The booth is switched on", "The card reader stops answering", "The card reader answers again",
                "A card is declined", "A guest's photos could not be sent",
                "The AI filter cannot do a photo" }),
            ("Accessories", new[] { "Accessories", "External flash trigger", "Clicker mode (external remote shutter)", "Auto standby between guests" }),
        },
        ["Gallery"] = new[]
        {
            ("Sessions & photos", new[] { "Sessions", "Photos", "All booths", "All events", "Reprint", "Open photos folder", "Export guest form answers" }),
            ("Storage & files", new[] { "Keep photos for", "Delete photos automatically", "Delete old photos now", "File naming", "Filename prefix", "Sequential numbering", "A folder per date" }),
        },
    };

    /// <summary>
    /// Static initializers run in the order they are written, so this field must stay below Whole
    /// and Tabbed. If it moved above them, BuildLabelsByPage would run while both dictionaries were
    /// still null and the type would fail to initialize. Also is declared later, but it is not read
    /// here, so its position does not matter.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> LabelsByPage = BuildLabelsByPage();

    /// <summary>
    /// Builds the screen-wide view used when only the screen is known, not the tab. For example,
    /// "Print" gets the labels of its Printer, Copies &amp; reprints and Printer swap tabs as one
    /// list. A "Session" lookup returns the Whole list unchanged.
    /// </summary>
    private static Dictionary<string, string[]> BuildLabelsByPage()
    {
        // The copy keeps Whole's keys and puts the same label arrays into a new dictionary. The
        // comparer is passed again so the merged map still ignores case, and "display & booth"
        // finds "Display & Booth".
        var map = new Dictionary<string, string[]>(Whole, StringComparer.OrdinalIgnoreCase);
        // Each Tabbed entry is unpacked into its screen name and its array of (Tab, Labels)
        // tuples.
        foreach (var (key, tabs) in Tabbed)
        {
            // The tab lists are joined in the order they are declared, and Distinct keeps the
            // first copy of any label that appears in more than one tab. Assigning through the
            // indexer, not Add, means a screen named in both Whole and Tabbed would end up with
            // its tabbed labels instead of throwing. No screen in the lists shown has both kinds
            // of entry.
            map[key] = tabs.SelectMany(t => t.Labels).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // The mutable Dictionary is only exposed through the IReadOnlyDictionary field, so callers
        // get lookups without the Add or Remove members of that type.
        return map;
    }

    /// <summary>
    /// Gives the labels on screen for one destination, and for one tab of it when the destination
    /// is tabbed. This is narrower than LabelsByPage, which pools all the tabs of a screen.
    /// </summary>
    public static IReadOnlyList<string> Labels(string destination, string? tab)
    {
        // Tabbed is checked first, so a tabbed screen always answers per tab, even when the tab
        // argument is null.
        if (Tabbed.TryGetValue(destination, out var tabs))
        {
            // FirstOrDefault on an array of value tuples returns the default tuple (null, null)
            // when nothing matches, so .Labels is null and ?? turns it into an empty list. Every
            // tab shown has a name, so a null or unknown tab, such as "Payment" with tab
            // "Refunds", gives no labels rather than the whole screen's. TabOf uses the same
            // default-tuple behaviour, which is how it returns null for a label no tab holds.
            return tabs.FirstOrDefault(t => string.Equals(t.Tab, tab, StringComparison.OrdinalIgnoreCase)).Labels ?? Array.Empty<string>();
        }

        // A screen with no tabs ignores the tab argument and returns its whole list. A destination
        // found in neither dictionary, such as a misspelled key, gives an empty list. The array in
        // Whole itself is returned, not a copy.
        return Whole.TryGetValue(destination, out var labels) ? labels : Array.Empty<string>();
    }

    /// Other names a setting is known by, so a search for one still finds
    /// it. The label is still what the screen draws.
    private static readonly Dictionary<string, string[]> Also = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Open the booth on"] = new[] { "monitor", "display", "which screen" },
        ["Use a second screen"] = new[] { "second screen", "outside screen", "second monitor", "extra display", "attract screen" },
        ["Custom prices"] = new[] { "reprint", "extra copy", "named price" },
        ["Always save changes"] = new[] { "autosave", "auto save", "save automatically" },
        ["Profile picture"] = new[] { "logo", "avatar", "icon" },
    };

    /// <summary>
    /// Gives the extra search words for one exact label, matched without regard to case. For
    /// example, "always save changes" returns autosave, auto save and save automatically, so a
    /// search for "autosave" can still reach that setting. Any label without an entry in Also,
    /// which is most of them, gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> AlsoFoundBy(string label)
        => Also.TryGetValue(label, out var names) ? names : Array.Empty<string>();

    /// The tab of a tabbed screen that holds a setting, or null.
    public static string? TabOf(string destination, string label)
        => Tabbed.TryGetValue(destination, out var tabs)
            ? tabs.FirstOrDefault(t => t.Labels.Any(l => l.Equals(label, StringComparison.OrdinalIgnoreCase))).Tab
            : null;
}
