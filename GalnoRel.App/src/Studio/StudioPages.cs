namespace GalnoRel.App.Studio;

/// <summary>The names the Studio uses for the processes and hardware groups.</summary>
internal static class StudioPages
{
    /// <summary>
    /// Home is at once the label, category, tab name and destination of the landing page.
    /// </summary>
    public const string Home = "Home";
    public const string Design = "Design";
    public const string Booth = "Booth";
    public const string Hardware = "Hardware";
    /// <summary>
    /// Used as both the label and the category of the last page, so a rename changes both.
    /// </summary>
    public const string System = "This PC";

    /// <summary>The iOS-only Delivery sub-page that publishes the booth and registers devices.</summary>
    public const string IosPublishPage = "iOS Devices";

    /// <summary>
    /// The pages per process. Home is the default landing: one short page that says whether the
    /// booth is ready and where the things that are not live are.
    /// </summary>
    /// <param name="jalleDor">Whether the JalleDor features section is shown at all.</param>
    /// <param name="ios">Whether this booth is the iOS build, which changes a few tab sets.</param>
    public static RailPage[] All(bool jalleDor, bool ios = false)
    {
        // The list order is the rail order and also the order Find searches. Each tab is name,
        // detail, destination and an optional tab name. Several tabs share a destination, such as
        // Payment or Print, and only the tab name tells them apart, so those names must stay
        // distinct within a destination.
        List<RailPage> pages =
        [
            new(
                Home,
                Home,
                "Is this booth ready to run, what is booked, and what happened today.",
                [
                    new(Home, "", Home)
                ]),
            new(
                "Screens",
                Design,
                "Every screen a guest sees, the guest gallery, the touch keyboard,"
                    + " and the screen size the designs are made for.",
                [
                    new("All screens", "What guests see, in order", "Screens"),
                    new("Guest gallery", "A screen of every strip taken", "Guest gallery"),
                    new("Look & feel", "Touch keyboard and number picker", "Look & feel"),
                    new("Keybinds", "Keys and cabinet buttons", "Keybinds", Advanced: true),
                    new(
                        "Screen size",
                        "Resolution, design size, enclosure",
                        "Display & Booth"
                    ),
                ]),
            new(
                "Photos",
                Design,
                "How the photos are arranged on the printed strip, the color looks a"
                    + " guest can pick, and the AI looks behind them.",
                [
                    new("Photo Strip", "Strip designs and the default print", "Photo Strip"),
                    new("Filters", "The color looks on the filter screen", "Filters", "Filters"),
                    new("AI looks", "Looks a guest can pick", "Filters", "AI looks"),
                    new("AI service", "Which service, its key, its limits", "AI Setup"),
                ]),
            new(
                "Media",
                Design,
                "Logos, frames, backgrounds and reference pictures kept under names,"
                    + " to use on any screen, strip, AI look or Custom Code page.",
                [
                    new("Media library", "Files kept under names", "Media"),
                ]),
            new(
                "This booth",
                Booth,
                "Its name and start screen, what a guest can make, when it is booked,"
                    + " and the attendant password.",
                [
                    new("Name & start", "Name, description, first screen", "This booth"),
                    new("Session", "Photos, GIF, boomerang, video", "Session"),
                    new("Bookings", "Booked events and trading hours", "Bookings"),
                    new("Security", "Admin password and the exit button", "Security"),
                ]),
            new(
                "Payment",
                Booth,
                "The payment terminal, what a session costs, discount codes, and how"
                    + " an attendant skips payment.",
                [
                    new("Reader", "Terminal, port, how it charges", "Payment", "Reader"),
                    new("Prices", "Per kind, and the tap panel", "Payment", "Prices"),
                    new("Discount codes", "Codes, expiry, use caps", "Payment", "Discount codes"),
                    new(
                        "Bypass",
                        "Skip payment from the idle screen",
                        "Payment",
                        "Bypass",
                        Advanced: true
                    ),
                ]),
            new(
                "Delivery",
                Booth,
                "How guests receive their photos, the page their link opens,"
                    + " and the storage that keeps the links working.",
                [
                    new("Text & email", "Messages and the phone keyboard", "Delivery"),
                    new("Guest page", "The microsite a link opens", "Microsite"),
                    new("Cloud storage", "Your own R2 bucket", "Cloud"),
                ]),
            new(
                "Activity",
                Booth,
                "Sessions, revenue and errors from every booth run on this PC,"
                    + " and the photos saved here.",
                [
                    new("Dashboard", "Sessions, revenue, errors", "Dashboard"),
                    new(
                        "Sessions & photos",
                        "Every session on this PC",
                        "Gallery",
                        "Sessions & photos"
                    ),
                    new("Storage & files", "How long kept, how named", "Gallery", "Storage & files"),
                ]),
        ];
        // The optional section sits after Activity and before the Hardware pages, which keeps the
        // Booth pages together.
        if (jalleDor)
        {
            pages.Add(
                new(
                    "JalleDor Features",
                    Booth,
                    "Session recording, the backup camera, and the price and strip"
                        + " controls on the monitor page.",
                    [
                        new(
                            "Session recording",
                            "Record the visit as video",
                            "Session Recording",
                            "Session recording"
                        ),
                        new(
                            "Backup camera",
                            "A webcam when the main camera fails",
                            "Session Recording",
                            "Backup camera"
                        ),
                        new(
                            "Monitor controls",
                            "Prices and strip from the phone",
                            "Session Recording",
                            "Monitor controls"
                        ),
                    ]
                )
            );
        }
        // The Hardware pages and This PC always come last, whatever the flags.
        pages.AddRange(
            [
                new(
                    "Camera",
                    Hardware,
                    "Which camera takes the photos, how the live preview behaves, how the shot"
                        + " is framed, and the microphone and speaker.",
                    [
                        new("Camera", "Which camera, its settings", "Camera & Live View", "Camera"),
                        new("Live view", "The preview guests see", "Camera & Live View", "Live view"),
                        new("Framing", "Hold the shot to a shape", "Camera & Live View", "Framing"),
                        new("Sound", "Microphone and speaker", "Sound"),
                    ]
                ),
                new(
                    "Printers",
                    Hardware,
                    "Which printer, how many copies, reprints, the paper, and what"
                        + " happens when a roll runs low.",
                    [
                        new("Printer", "Which one, and the paper in it", "Print", "Printer"),
                        new("Copies & reprints", "Copies, duplex, confirm, reprints", "Print", "Copies & reprints"),
                        new("Printer swap", "A second printer when paper runs low", "Print", "Printer swap", Advanced: true),
                    ]
                ),
                new(
                    "Monitoring",
                    Hardware,
                    "What the booth does when hardware fails unattended, the phone app that"
                        + " watches it, and the test that proves it all works.",
                    [
                        new(
                            "Booth health",
                            "What it does when something fails",
                            "Monitoring",
                            "Booth health"
                        ),
                        new(
                            "Phone app",
                            "Recommended: watch and run it from your iPhone",
                            "Monitoring",
                            "Phone app"
                        ),
                        new(
                            "ntfy alerts",
                            "For phones without the app",
                            "Monitoring",
                            "Phone alerts",
                            Advanced: true
                        ),
                        new(
                            "Live web page",
                            "Optional: a page for your site",
                            "Monitoring",
                            "Live web page",
                            Advanced: true
                        ),
                        new("Accessories", "Flash, remote shutter, standby", "Monitoring", "Accessories"),
                        new("Hardware check", "Test photo, test print, report", "Hardware check"),
                    ]
                ),
                new(
                    System,
                    System,
                    "The license and plugins on this PC, whether it updates itself, the"
                        + " stand-in hardware for testing, and experimental features.",
                    [
                        new("License", "Key, trial, plugins", "License"),
                        new("Updates", "Version and self-update", "Updates"),
                        new("Testing", "Stand-in camera, printer, reader", "Testing"),
                        new("Experimental", "Features being tried out", "Experimental", Advanced: true),
                    ],
                    ThisPc: true
                ),
            ]
        );
        // Without ios the list is returned in the order built.
        return ios ? ForIos(pages) : pages.ToArray();
    }

    /// <summary>
    /// The iOS version: the pages and tabs an iPad or iPhone cannot do left out, a Devices page
    /// added after Delivery, and a few tabs and blurbs reworded for the iPad or iPhone.
    /// </summary>
    private static RailPage[] ForIos(IEnumerable<RailPage> pages)
    {
        // Whole destinations an iPad or iPhone cannot do.
        HashSet<string> tabsToRemove = new(StringComparer.OrdinalIgnoreCase)
        {
            "Keybinds",
            "Sound",
            "Hardware check",
        };
        List<RailPage> iosPages = [];
        foreach (RailPage page in pages)
        {
            // Activity and the JalleDor section are dropped whole, so on iOS the jalleDor flag
            // makes no difference to the result.
            if (page.Label is "Activity" or "JalleDor Features")
            {
                continue;
            }
            // Whole destinations go by the set above, while the pairs below remove only some tabs
            // of a destination, so Live view, Framing and Copies & reprints stay. The Select runs
            // on what is left and rewords only Name and Detail, keeping Destination and Tab, so
            // Find("Payment", "Reader", …, ios: true) still lands on the tab now called Charging.
            PageTab[] tabs = page
                .Tabs.Where(t =>
                    !tabsToRemove.Contains(t.Destination)
                    && !(
                        t.Destination == "Camera & Live View"
                        && t.Tab == "Camera"
                    ) // the camera is picked on the device
                    && !(t.Destination == "Print" && t.Tab is ("Printer" or "Printer swap"))
                    && !(t.Destination == "Monitoring" && t.Tab == "Accessories")
                )
                .Select(t =>
                    t switch
                    {
                        { Destination: "Payment", Tab: "Reader" } =>
                            t with { Name = "Charging", Detail = "Whether it charges, and when" },
                        { Destination: "Display & Booth" } =>
                            t with { Detail = "Which iPad or iPhone, which way up" },
                        _ => t,
                    }
                )
                .ToArray();
            // Blurbs that change on iOS: the camera, printer and card reader are picked on the device.
            string subtitle = page.Label switch
            {
                "Camera" =>
                    "How the live preview behaves and how the shot is framed. "
                    + "The camera itself is picked on the iPad or iPhone.",
                "Printers" =>
                    "How many copies, and reprints. The printer itself is picked on the iPad or iPhone.",
                "Payment" =>
                    "Whether it charges, what a session costs, discount codes and the bypass. "
                    + "The card reader is picked on the iPad or iPhone.",
                "Screens" =>
                    "Every screen a guest sees, the guest gallery, the touch keyboard, "
                    + "and the iPad or iPhone the designs are made for.",
                _ => page.Subtitle,
            };
            // Only Tabs and Subtitle change; Label and Group stay as built.
            iosPages.Add(page with { Tabs = tabs, Subtitle = subtitle });
            // Devices goes right after Delivery, matched by the unchanged label; if no page is
            // labelled Delivery there is no Devices page, and IosPublishPage cannot be found.
            if (page.Label == "Delivery")
            {
                // Publishing the booth to cloud storage and the devices that run it.
                iosPages.Add(
                    new(
                        Label: "Devices",
                        Group: Booth,
                        Subtitle:
                            "Publish this booth to your cloud storage, and the iPads and iPhones that run it.",
                        Tabs:
                        [
                            new PageTab("Publish", "Send a new version, or roll back", IosPublishPage, "Publish"),
                            new PageTab("Devices", "Licenses, pairing codes, devices", IosPublishPage, "Devices"),
                        ]
                    )
                );
            }
        }
        return iosPages.ToArray();
    }

    /// <summary>
    /// The tab names declared for a class, in page order. A class with no declared tab has no tabs,
    /// and the carousel treats it as a page on its own. The iOS build lists only the tabs it keeps.
    /// </summary>
    public static IReadOnlyList<string> PanelTabs(string category, bool ios = false)
    {
        // Every declared tab, whichever section brought the page into scope.
        return All(jalleDor: true, ios)
            .SelectMany(p => p.Tabs)
            .Where(t => t.Tab is not null && string.Equals(t.Destination, category, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Tab!)
            .ToList();
    }

    /// <summary>The page a destination name belongs to, or null for one we do not know.</summary>
    public static (RailPage Page, PageTab Tab)? Find(
        string destination,
        string? tab,
        bool jalleDor,
        bool ios = false
    )
    {
        // The list is rebuilt on every call with the same flags, so a destination the chosen
        // variant leaves out is not found: "Keybinds" with ios, or "Session Recording" without
        // jalleDor.
        foreach (RailPage page in All(jalleDor, ios))
        {
            // A tab matches when its destination equals the one asked for, ignoring case, and
            // either no tab name was asked for, the tab has no tab name, or the two names agree.
            // So Find("Payment", null, …) gives the Reader tab, the first Payment tab in page
            // order, and Find("Delivery", "x", …) still gives Text & email because that tab has no
            // tab name.
            PageTab? hit = page.Tabs.FirstOrDefault(t =>
                string.Equals(t.Destination, destination, StringComparison.OrdinalIgnoreCase)
                && (tab is null || t.Tab is null || string.Equals(t.Tab, tab, StringComparison.OrdinalIgnoreCase))
            );
            // The first hit in page order wins, so later tabs with the same destination are never
            // reached.
            if (hit is not null)
            {
                return (page, hit);
            }
        }
        // Null both for an unknown destination and for one that this combination of flags leaves
        // out.
        return null;
    }

    /// <summary>The page a destination name belongs to, for a status line.</summary>
    public static string? LabelFor(string destination) => Find(destination, null, jalleDor: true)?.Page.Label;
}
