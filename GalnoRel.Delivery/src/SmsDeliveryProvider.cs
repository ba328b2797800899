using GalnoRel.Core.Abstractions;

namespace GalnoRel.Delivery;

/// <summary>
/// Sends by Twilio's Messages API. A shareable photo link goes as an MMS with the photo attached;
/// a gallery page or a video goes as its link in a text; a link that only works here becomes a
/// plain note to ask the attendant.
/// </summary>
public sealed class SmsDeliveryProvider : IDeliveryProvider
{
    /// <summary>
    /// One client is shared by every instance; each request is limited to 30 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _accountSid;
    private readonly string _authToken;
    private readonly string _fromNumber;
    private readonly PhotoLinks _links;
    private readonly string? _message;

    public string Channel => "Sms";

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://api.twilio.com";

    /// <summary>The LAN-only form: which server is "this computer" depends on where the booth runs.</summary>
    public SmsDeliveryProvider(string accountSid, string authToken, string fromNumber,
        LocalPhotoServer? photoServer = null, string? publicBaseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(accountSid) || string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(fromNumber))
            throw new ArgumentException("SmsDeliveryProvider needs TwilioAccountSid, TwilioAuthToken, and TwilioFromNumber settings.");
        _accountSid = accountSid;
        _authToken = authToken;
        _fromNumber = fromNumber;
        // This form takes no message template, so _message stays null and the default wording is
        // used.
        _links = new PhotoLinks(photoServer, publicBaseUrl, null);
    }

    /// <summary>The deployable form: one way of making booth photos reachable for every channel.</summary>
    public SmsDeliveryProvider(string accountSid, string authToken, string fromNumber, PhotoLinks links,
        GalnoRel.Core.Models.MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(accountSid) || string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(fromNumber))
            throw new ArgumentException("SmsDeliveryProvider needs TwilioAccountSid, TwilioAuthToken, and TwilioFromNumber settings.");
        _accountSid = accountSid;
        _authToken = authToken;
        _fromNumber = fromNumber;
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _message = messaging?.SmsMessage;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient)) throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        ArgumentNullException.ThrowIfNull(imageData);

        var fields = new Dictionary<string, string> { ["To"] = recipient, ["From"] = _fromNumber };
        // Resolving the link may upload the photo before Twilio is called. BuildMessage sets only
        // Body and MediaUrl, so To and From are never overwritten.
        foreach (var (name, value) in BuildMessage(await _links.ForAsync(imageData, ct), _message)) fields[name] = value;

        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{BaseUrl}/2010-04-01/Accounts/{_accountSid}/Messages.json");
        // Twilio uses HTTP Basic auth, with the account SID as the user and the auth token as the
        // password.
        var credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{_accountSid}:{_authToken}"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        request.Content = new FormUrlEncodedContent(fields);
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is read only on failure, to put Twilio's reason into the
            // exception.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Twilio refused the message ({(int)response.StatusCode}): {Shorten(body)}");
        }
    }

    private static string Shorten(string text)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces, and anything over 200 characters is cut. A 350-character body
        // keeps its first 200 characters followed by "...".
        return text.Length > 200 ? text[..200] + "..." : text;
    }


    /// <summary>The fields this provider posts, without sending them: what a gallery or media body
    /// looks like and that a local-only link cannot become an MMS. For the tests.</summary>
    internal Dictionary<string, string> BuildMessage(byte[] imageData) =>
        BuildMessage(_links.ForLocal(imageData, PhotoLinks.LooksLikeGif(imageData)), _message);

    /// <summary>A sharable link is sent as an MMS with the photo attached and the line beneath it:
    /// one message, in one piece, where the alternative is two texts that arrive out of order. A
    /// link that is only reachable here has nothing to attach - no service can fetch it - so that
    /// case stays a plain text.</summary>
    internal static Dictionary<string, string> BuildMessage(PhotoLink link, string? template = null)
    {
        var fields = new Dictionary<string, string>();
        // No link can be reached from outside, so a fixed note is sent and the template is
        // ignored.
        if (link.ViewUrl is null)
        {
            fields["Body"] = "Thanks for using GalnoRel. Your photos are saved on the booth - ask an attendant if you would like a copy.";
            return fields;
        }
        // The wifi note is appended only when the link works on the venue network alone.
        if (link.IsGalleryPage || link.MediaUrl is null)       // a video can be linked to, not attached
        {
            fields["Body"] = DeliveryText.Sms(template, link.ViewUrl) +
                (link.OnVenueWifiOnly ? "  (open this while you are on the venue's wifi)" : "");
            return fields;
        }
        // The MMS wording comes from ClickSendSmsProvider.MmsBody, so both services send the same
        // text.
        fields["Body"] = ClickSendSmsProvider.MmsBody(template, link);
        fields["MediaUrl"] = link.MediaUrl;
        return fields;
    }
}
