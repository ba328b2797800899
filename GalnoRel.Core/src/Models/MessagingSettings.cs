using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// The words that go out with the photos, and what the guest is told while typing their details.
/// Blank messages fall back to the booth's own wording.
/// </summary>
public sealed class MessagingSettings
{
    public string EmailSubject { get; set; } = "";

    /// <summary>What the guest reads above the Download button.</summary>
    public string EmailMessage { get; set; } = "";

    /// <summary>The text message; {link} is where the link goes.</summary>
    public string SmsMessage { get; set; } = "";

    /// <summary>The country a phone number is read in when typed without one, as its ISO code. Null
    /// for <see cref="CountryCodes.DefaultIso"/>.</summary>
    public string? PhoneCountry { get; set; }

    /// <summary>Whether the notice below is shown on the keyboard a guest types details on.</summary>
    public bool GuestNoticeEnabled { get; set; }

    /// <summary>The notice: what the details are used for.</summary>
    public string GuestNotice { get; set; } = "";

    /// <summary>Switched on, and with something to say.</summary>
    [JsonIgnore]
    public bool ShowsGuestNotice => GuestNoticeEnabled && !string.IsNullOrWhiteSpace(GuestNotice);

    /// <summary>The box on the phone keyboard asking whether the photos may be reposted. Null for none.</summary>
    public RepostCheckbox? Repost { get; set; }
}
