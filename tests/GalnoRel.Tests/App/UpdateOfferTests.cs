using GalnoRel.App.Updates;
using GalnoRel.Core.Updates;

namespace GalnoRel.Tests.App;

/// <summary>When the booth may offer an update: the gate as the kiosk and the launcher ask it, with the line's cost as Windows reports it.</summary>
public class UpdateOfferTests
{
    private static AvailableUpdate Update(bool mandatory = false) => new()
    {
        Version = "9.1.0",
        Url = "https://updates.example/GalnoRel-9.1.0.msi",
        Signature = "c2lnbmVk",
        Mandatory = mandatory,
    };

    [Fact]
    public void An_update_waits_for_a_free_booth_and_an_unmetered_line_unless_metered_downloads_are_allowed()
    {
        var settings = new UpdateSettings();
        var now = DateTime.UtcNow;
        // Windows' cost flags: unrestricted; a plan that charges by the megabyte and is near its cap; roaming.
        var home = new BoothMoment(false, false, MeteredConnection.IsMetered(0x1));
        var hotspot = new BoothMoment(false, false, MeteredConnection.IsMetered(0x4 | 0x80000));
        var roaming = new BoothMoment(false, false, MeteredConnection.IsMetered(0x1 | 0x40000));

        Assert.True(UpdateGate.CanOffer(Update(), settings, home, now).Allowed);
        Assert.False(UpdateGate.CanOffer(Update(), settings, hotspot, now).Allowed);
        Assert.False(UpdateGate.CanOffer(Update(), settings, roaming, now).Allowed);
        // Not even a required update lands on a guest.
        Assert.False(UpdateGate.CanOffer(Update(mandatory: true), settings, home with { SessionInProgress = true }, now).Allowed);

        settings.AllowMetered = true;
        Assert.True(UpdateGate.CanOffer(Update(), settings, hotspot, now).Allowed);
        // A skipped version is not offered again; a required one is, skip or not.
        settings.Skip("9.1.0");
        Assert.False(UpdateGate.CanOffer(Update(), settings, home, now).Allowed);
        Assert.True(UpdateGate.CanOffer(Update(mandatory: true), settings, home, now).Allowed);
    }
}
