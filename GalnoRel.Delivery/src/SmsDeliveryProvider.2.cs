using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>
/// Sends an SMS or MMS through Twilio's REST API over HTTPS. Kept as small as possible: one form-encoded
/// POST. The Twilio account SID, auth token and "from" number come from the operator's settings.
///
/// The message is built around the link <see cref="PhotoLinks"/> gives for the photo. When the photo itself
/// can be fetched and is not a GIF, it is attached as MMS media; otherwise the text points at the gallery
/// page, or, with no reachable link at all, asks the recipient to see an attendant.
/// </summary>
public sealed class SmsDeliveryProvider : IDeliveryProvider
{
    // One client for the whole process, created once, so connections are reused rather than left
    // half-open by a new client per send.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Set once by either constructor and never changed afterwards.
    /// </summary>
    private readonly string _accountSid;
    private readonly string _authToken;
    private readonly string _fromNumber;
    private readonly PhotoLinks _links;
    /// <summary>
    /// Stays null after the first constructor, which means the default wording is always used
    /// there.
    /// </summary>
    private readonly string? _message;

    public string Channel => "Sms";

    /// <summary>
    /// Builds the links from the local photo server and an optional public base URL, and uses the booth's
    /// default message - see <see cref="BuildMessage(byte[])"/>.
    /// </summary>
    public SmsDeliveryProvider(string accountSid, string authToken, string fromNumber, LocalPhotoServer? photoServer = null, string? publicBaseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(accountSid) || string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(fromNumber))
        {
            throw new ArgumentException("SmsDeliveryProvider needs TwilioAccountSid, TwilioAuthToken, and TwilioFromNumber settings.");
        }

        _accountSid = accountSid;
        _authToken = authToken;
        _fromNumber = fromNumber;
        _links = new PhotoLinks(photoServer, publicBaseUrl);
    }

    /// <summary>
    /// Builds the message around whichever link is actually reachable - see <see cref="PhotoLink"/>.
    /// </summary>
    public SmsDeliveryProvider(string accountSid, string authToken, string fromNumber, PhotoLinks links, MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(accountSid) || string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(fromNumber))
        {
            throw new ArgumentException("SmsDeliveryProvider needs TwilioAccountSid, TwilioAuthToken, and TwilioFromNumber settings.");
        }

        _accountSid = accountSid;
        _authToken = authToken;
        _fromNumber = fromNumber;
        _links = links ?? throw new ArgumentNullException(nameof(links));
        // The message the operator wrote, if they wrote one. Null means the booth's own default.
        _message = messaging?.SmsMessage;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        }

        ArgumentNullException.ThrowIfNull(imageData);

        var fields = new Dictionary<string, string>
        {
            ["To"] = recipient,
            ["From"] = _fromNumber,
        };

        // Fields from the message are copied over the To and From already set, so a message field
        // with either name would replace them.
        foreach (var (key, value) in BuildMessage(await _links.ForAsync(imageData, ct), _message))
        {
            fields[key] = value;
        }

        // The SID is part of the path as well as the user name, so the account that authenticates
        // is the account whose messages resource is posted to.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://api.twilio.com/2010-04-01/Accounts/{_accountSid}/Messages.json");
        // Basic auth is "SID:token" in Base64, built by hand on each request because the shared
        // client carries no default credentials.
        var credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{_accountSid}:{_authToken}"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        request.Content = new FormUrlEncodedContent(fields);

        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Twilio's error body is usually a simple JSON "message"; capture a short, bounded
            // snippet so the dialog explains the actual cause - wrong sandbox number, unverified
            // recipient, bad credentials - rather than just an HTTP status code.
            var body = await response.Content.ReadAsStringAsync(ct);
            // A refusal becomes an exception carrying the status code and part of Twilio's reply,
            // and a success reply body is never read.
            throw new InvalidOperationException($"Twilio refused the message ({(int)response.StatusCode}): {Shorten(body)}");
        }
    }

    private static string Shorten(string text)
    {
        // Line breaks are flattened first so the snippet stays on one line of the dialog; only
        // then is it cut.
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Cut at 200 characters, so a 500-character body shows its first 200 followed by "...",
        // and one of 200 or fewer is shown whole.
        return text.Length <= 200 ? text : text[..200] + "...";
    }

    /// <summary>
    /// The message, and whether it attaches the photo. Internal so the decision is testable without a
    /// Twilio account - in particular that a GIF must <i>not</i> be attached, because carriers re-encode
    /// MMS media down to a still.
    /// </summary>
    internal Dictionary<string, string> BuildMessage(byte[] imageData)
        => BuildMessage(_links.ForLocal(imageData, PhotoLinks.LooksLikeGif(imageData)), _message);

    /// <summary>
    /// The message for a given <see cref="PhotoLink"/>: an MMS that carries the photo when the photo is
    /// reachable, a text with the page link when only the page is, and otherwise a text that points at
    /// the desk.
    /// </summary>
    internal static Dictionary<string, string> BuildMessage(PhotoLink link, string? template = null)
    {
        var fields = new Dictionary<string, string>();
        // This check comes first: any template the operator wrote is skipped here, even when one
        // is set.
        if (link.ViewUrl is null)
        {
            // No address the recipient can reach - and no operator template either, since what it
            // would say is formatted around a link we do not have.
            fields["Body"] = $"Thanks for using {Brand.Name}. Your photos are saved on the booth - ask an attendant if you would like a copy.";
            return fields;
        }

        if (link.IsGalleryPage || link.MediaUrl is null)
        {
            // The link is to the page, not the photo - either nothing downloadable is loaded, or this one
            // is a GIF and a carrier would strip the animation.
            fields["Body"] = DeliveryText.Sms(template, link.ViewUrl)
                + (link.OnVenueWifiOnly ? "  (open this while you are on the venue's wifi)" : "");
        }
        else
        {
            // The MMS wording comes from the other SMS provider's helper, so both providers word a
            // photo-carrying message the same way.
            fields["Body"] = ClickSendSmsProvider.MmsBody(template, link);
            // Set only together with a non-null MediaUrl, so a GIF or a page-only link never
            // attaches media.
            fields["MediaUrl"] = link.MediaUrl;
        }

        return fields;
    }
}
