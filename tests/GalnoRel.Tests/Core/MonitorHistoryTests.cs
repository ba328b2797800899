using GalnoRel.Core.Cloud;

namespace GalnoRel.Tests.Core;

public class MonitorHistoryTests
{
    [Fact]
    public void Sessions_fall_on_the_local_day_they_started_newest_day_first_within_the_retention()
    {
        // Five hours behind UTC: 03:00 UTC on the 10th is still the 9th there.
        var zone = TimeZoneInfo.CreateCustomTimeZone("test-5", TimeSpan.FromHours(-5), "test", "test");
        var now = new DateTime(2025, 3, 12, 15, 0, 0, DateTimeKind.Utc);
        HistorySession[] sessions =
        [
            new("A", new DateTime(2025, 3, 10, 3, 0, 0, DateTimeKind.Utc), "Stills", 3, 2, 5m),
            new("B", new DateTime(2025, 3, 10, 16, 0, 0, DateTimeKind.Utc), "Stills", 3, 1, null),
            new("C", new DateTime(2025, 3, 10, 17, 0, 0, DateTimeKind.Utc), "Gif", 6, 0, 4m),
            new("D", new DateTime(2025, 3, 12, 14, 0, 0, DateTimeKind.Utc), "Stills", 1, 1, null),
            new("E", new DateTime(2025, 2, 1, 14, 0, 0, DateTimeKind.Utc), "Stills", 1, 1, 9m),
        ];

        var days = MonitorHistory.ByDay(sessions, zone, now, retentionDays: 30);

        Assert.Equal(["2025-03-12", "2025-03-10", "2025-03-09"], days.Select(d => d.Day.Day));
        Assert.Equal(new HistoryDay("2025-03-10", 2, 1, 4m), days[1].Day);
        // A day where nobody paid has no revenue, not a revenue of nothing.
        Assert.Null(days[0].Day.Revenue);
        Assert.Equal(["C", "B"], MonitorHistory.Published(days[1].Sessions).Select(s => s.Code));
        // No retention keeps February's session too.
        Assert.Equal(4, MonitorHistory.ByDay(sessions, zone, now, 0).Count);
    }
}
