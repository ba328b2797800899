/*
 * Checks the files MonitorPublisher writes under a monitor link key. These are each booth's
 * monitor page and status, the shared booth index and fleet page, and the placeholders left when a
 * folder is retired. Two more tests cover the pure rules used for those files: trimming money out
 * of a status, and rendering alert messages from the owner's wording with defaults.
 */
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Tests.Delivery;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public sealed class MonitorFilesTests
{
    private const string MonitorKey = "abcdefghijklmnopqrstuvwxyz";

    [Fact]
    public async Task The_monitor_page_is_published_and_a_retired_key_is_blanked()
    {
        using var folder = new TempFolder();
        var storage = new LocalFolderStorage(folder.Path);
        var profile = new Profile { Cloud = { MonitorLinkKey = MonitorKey } };
        var booth = new BoothIdentity { Id = "b-1", Name = "Tom & Ann's booth" };
        // Maps a path inside this booth's monitor folder to its file on disk.
        string Read(string relative) => File.ReadAllText(storage.PathFor(CloudPaths.MonitorFile(MonitorKey, "b-1", relative)));

        await MonitorPublisher.PublishAsync(storage, profile, booth);
        string page = Read("monitor.html");
        // The booth name is HTML-escaped in the page heading.
        Assert.Contains("<h1>Tom &amp; Ann&#39;s booth</h1>", page);
        // The link key is embedded in the page as JSON.
        Assert.Contains("\"key\":\"" + MonitorKey + "\"", page);

        // Retiring rewrites the published files with blank placeholders instead of deleting them,
        // and the contacts file and template image named here are blanked too.
        await MonitorPublisher.RetireFolderAsync(storage, MonitorKey, booth, "contacts-1.json", ["template-a.png"]);
        Assert.Contains("retired", Read("monitor.html"));
        // History becomes an empty list of days, and contacts an empty object.
        Assert.Equal("{\"days\":[]}", Read("history/index.json"));
        Assert.Equal("{}", Read("contacts-1.json"));
        // The template image is replaced by a file that still begins with the PNG signature; it is
        // read as Latin-1 so the 0x89 byte survives.
        Assert.StartsWith("\u0089PNG", File.ReadAllText(storage.PathFor(CloudPaths.MonitorFile(MonitorKey, "b-1", "template-a.png")), System.Text.Encoding.Latin1));
        Assert.Contains("\"BoothId\": \"b-1\"", Read("status.json"));
        // The retired status keeps the booth id but drops the name.
        Assert.DoesNotContain("Tom", Read("status.json"));
    }

    [Fact]
    public async Task Two_booths_publishing_under_one_key_share_the_index_and_the_fleet_page()
    {
        using var bucket = new R2BucketStandIn();
        var storage = bucket.Storage();
        var profile = new Profile { Cloud = { MonitorLinkKey = MonitorKey } };

        // Both booths publish under the same key, so the second one extends the index the first
        // one wrote.
        await MonitorPublisher.PublishAsync(storage, profile, new BoothIdentity { Id = "b-1", Name = "Lobby" });
        await MonitorPublisher.PublishAsync(storage, profile, new BoothIdentity { Id = "b-2", Name = "Garden" });

        var index = BoothIndex.Parse(await storage.GetAsync(CloudPaths.Index(MonitorKey)));
        // The index lists booths in the order they published.
        Assert.Equal(["Lobby", "Garden"], index.Booths.Select(b => b.Name));
        Assert.Contains("All my booths", System.Text.Encoding.UTF8.GetString((await storage.GetAsync(CloudPaths.FleetPage(MonitorKey)))!));
        Assert.NotNull(await storage.GetAsync(CloudPaths.MonitorPage(MonitorKey, "b-2")));
    }

    [Fact]
    public void With_revenue_hidden_the_status_keeps_the_counts_but_not_the_money_of_today_and_the_month()
    {
        var totals = new DayTotals(DateTime.UtcNow.Date, Sessions: 12, Prints: 20, Paid: 10, Revenue: 50m, Declines: 2, Currency: "usd");
        var status = new BoothStatus { BoothId = "b-1", Today = totals, Month = totals };

        var trimmed = status.Trimmed(new MonitorSettings { ShowRevenue = false });

        // Hiding revenue zeroes paid and declines and clears revenue, while sessions and prints
        // stay.
        var counts = totals with { Paid = 0, Revenue = null, Declines = 0 };
        Assert.Equal((counts, counts), (trimmed.Today, trimmed.Month));
    }

    [Fact]
    public void An_alert_reads_the_owners_wording_with_the_booth_and_the_detail_in_it()
    {
        var monitoring = new MonitoringSettings();
        // A disabled rule still supplies its wording, with {booth} and {detail} filled in.
        monitoring.Alerts["paper-out"] = new AlertRule { Enabled = false, Message = "{booth} needs paper: {detail}" };
        // Blank wording falls back to the kind's default message.
        monitoring.Alerts["device-fault"] = new AlertRule { Enabled = true, Message = "  " };

        Assert.Equal("Lobby needs paper: roll 2", AlertKinds.Render(AlertKinds.MessageFor(monitoring, "paper-out"), "Lobby", "roll 2"));
        // The default wording has no {detail}, so the detail is appended after a space; a null
        // detail adds nothing.
        Assert.Equal("A device stopped working. Camera gone", AlertKinds.Render(AlertKinds.MessageFor(monitoring, "device-fault"), "Lobby", "Camera gone"));
        Assert.Equal("A device stopped working.", AlertKinds.Render(AlertKinds.MessageFor(monitoring, "device-fault"), "Lobby", null));
        Assert.Equal("Every device is working again. It rebooted", AlertKinds.Render(AlertKinds.MessageFor(monitoring, "device-recovered"), "Lobby", "It rebooted"));
        // Empty wording renders as empty, not as the default.
        Assert.Equal("", AlertKinds.Render("", "Lobby", "detail"));
        Assert.False(AlertKinds.IsOn(monitoring, "paper-out"));
        // A kind with no rule in the settings counts as on.
        Assert.True(AlertKinds.IsOn(monitoring, "device-recovered"));
        Assert.Null(AlertKinds.Find("no-such-kind"));
    }
}
