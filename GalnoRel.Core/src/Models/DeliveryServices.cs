namespace GalnoRel.Core.Models;

/// <summary>
/// The delivery services GalnoRel knows about, and what each one asks for.
///
/// An event channel knows two things of its own: WHETHER to deliver (Enabled) and
/// WHAT to deliver when the guest abandons halfway (OnLastCall). Everything about
/// HOW - which company, signing up where, which key, which secret - lives here, in
/// one list.
///
/// To add a service, append to <see cref="All"/>. Nothing else changes: the
/// designer builds the Search dialog from the list, and the server checks
/// <see cref="Missing"/> before sending.
/// </summary>
public static class DeliveryServices
{
    /// <summary>The channel setting that names the chosen service.</summary>
    public const string ServiceKey = "Service";

    /// <summary>The delivery channel for a guest's own photo library.</summary>
    public const string AirDropChannel = "AirDrop";

    /// <summary>True for a delivery route named by the operating system.</summary>
    public static bool IsBuiltIn(Profile profile, string channel) =>
        profile.IsIos && string.Equals(channel, AirDropChannel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What the guest takes a message from, in the words screens and QR codes use.
    /// The delivery channels are keyed by protocol, because a profile saved before
    /// the Search dialog existed names one per protocol. Any other key passes through.
    /// </summary>
    public static string ChannelLabel(string channel) => (channel ?? "").ToLowerInvariant() switch
    {
        "sms" => "text message",
        "email" => "email",
        "qr" => "QR code",
        "airdrop" => AirDropChannel,
        _ => channel ?? "",
    };

    /// <summary>The services that deliver one channel's protocol, in the order the Search dialog offers them.</summary>
    public static IReadOnlyList<DeliveryService> ForChannel(string channel) =>
        All.Where(s => string.Equals(s.Channel, channel, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The service a channel offers first, when it has never been sent through Search.</summary>
    public static DeliveryService DefaultFor(string channel) => ForChannel(channel)[0];

    /// <summary>
    /// The service a channel is sent through.
    ///
    /// A channel saved before this list existed stores the old setting names rather
    /// than a service, so the service is worked out from those - TwilioAccountSid is
    /// Twilio, SmtpHost is a mail server, and a QR channel is the booth's own -
    /// instead of silently sending through a service the guest never chose.
    /// </summary>
    public static DeliveryService Resolve(ProviderConfig channel)
    {
        // Case-insensitive, so a saved "sms" finds the services listed under "Sms".
        ArgumentNullException.ThrowIfNull(channel);
        var candidates = ForChannel(channel.Provider);
        if (candidates.Count == 0)
        {
            // A provider with no listed service gets a service named after the provider itself
            // with no fields. Missing then reports nothing, and HasSecret and Sanitized find no
            // secret.
            return new DeliveryService(channel.Provider, "Unknown", channel.Provider, "", "", [], "");
        }
        // A stored choice always wins over the old setting names. Choose leaves the previous
        // service's settings in place, so a channel switched away from Twilio can still hold
        // TwilioAccountSid.
        if (channel.Settings.TryGetValue(ServiceKey, out var id))
        {
            // A stored id that names a service of another protocol, or none at all, falls through
            // to the inference below rather than failing.
            var chosen = candidates.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
            if (chosen is not null)
            {
                return chosen;
            }
        }
        // Reached only when no valid choice is stored.
        switch (channel.Provider.ToLowerInvariant())
        {
            case "sms" when channel.Settings.ContainsKey("TwilioAccountSid"):
                // First throws if no listed service has this id. The ids "Twilio", "Smtp" and
                // "Local" must stay in All.
                return candidates.First(o => o.Id == "Twilio");
            case "email" when channel.Settings.ContainsKey("SmtpHost"):
                return candidates.First(o => o.Id == "Smtp");
            case "qr":
                // A QR channel with no stored choice is always Local, even if it holds CloudName
                // and UploadPreset. CloudinaryOf therefore never counts it.
                return candidates.First(o => o.Id == "Local");
            default:
                // The first listed service for the protocol, so the order of All decides: Textbelt
                // for SMS, Brevo for email.
                return candidates[0];
        }
    }

    /// <summary>Sends a channel through a service, keeping any of its own settings and seeding the service's defaults.</summary>
    public static void Choose(ProviderConfig channel, DeliveryService service)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(service);
        // The choice is overwritten. The old service's settings are left in the dictionary.
        channel.Settings[ServiceKey] = service.Id;
        // Only fields with a non-empty default are seeded. Of the shown services, that is SmtpPort
        // "587", UseSsl "true" and Port "8787".
        foreach (var field in service.Fields.Where(f => f.Default.Length > 0))
        {
            // TryAdd never overwrites. A value already under the key stays, including one left by
            // another service that uses the same key. For example, FromAddress survives a switch
            // from Brevo to Smtp.
            channel.Settings.TryAdd(field.Key, field.Default);
        }
    }

    /// <summary>The service's required fields that the channel has no value for.</summary>
    public static IReadOnlyList<DeliveryField> Missing(ProviderConfig channel) =>
        Resolve(channel).RequiredFields
            .Where(f => !channel.Settings.TryGetValue(f.Key, out var value) || string.IsNullOrWhiteSpace(value))
            .ToList();

    /// <summary>
    /// A value of whitespace alone counts as missing, so such a channel is not ready.
    /// </summary>
    public static bool IsReady(ProviderConfig channel) => Missing(channel).Count == 0;

    /// <summary>
    /// Every field the channel has a value for - the chosen service's and the
    /// settings of any service the guest switched away from. An exported profile
    /// leaves all of them behind unless the export also ships their values.
    /// </summary>
    public static IEnumerable<(DeliveryService Service, DeliveryField Field)> AllFields(ProviderConfig channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var chosen = Resolve(channel);
        // The resolved service comes first, then the protocol's other services. Every field of
        // each is yielded, valued or not, and callers check the value. A key shared by two
        // services, such as FromAddress, appears once per service.
        return new[] { chosen }.Concat(ForChannel(channel.Provider).Where(s => s.Id != chosen.Id))
            .SelectMany(s => s.Fields.Select(f => (Service: s, Field: f)));
    }

    /// <summary>True when the channel holds a password or token - the only thing in a profile export worth asking about.</summary>
    public static bool HasSecret(ProviderConfig channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // An empty value counts as no secret. Whitespace counts as one here, unlike in Missing.
        return AllFields(channel).Any(x =>
            x.Field.Kind == DeliveryFieldKind.Secret &&
            channel.Settings.TryGetValue(x.Field.Key, out var value) && !string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// A copy of <paramref name="channel"/> with every secret removed - what the
    /// designer remembers in its browser storage between visits, so a password does
    /// not sit in plain text in a file anyone on the PC can read.
    /// </summary>
    public static ProviderConfig Sanitized(ProviderConfig channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // The settings are copied into a new dictionary, so removing keys below leaves the
        // caller's channel untouched.
        var copy = new ProviderConfig { Provider = channel.Provider, Settings = new(channel.Settings) };
        // Secrets of services the channel switched away from are stripped too, because AllFields
        // covers every service of the protocol. A key listed twice is harmless, since removing an
        // absent key does nothing.
        foreach (var (_, field) in AllFields(channel).Where(x => x.Field.Kind == DeliveryFieldKind.Secret))
        {
            copy.Settings.Remove(field.Key);
        }
        return copy;
    }

    /// <summary>
    /// The first QR channel that uploads its picture to Cloudinary - the booth has a
    /// public copy of every photo in that case, so the text channels can send the
    /// picture itself instead of a link.
    /// </summary>
    public static (string CloudName, string UploadPreset)? CloudinaryOf(IEnumerable<ProviderConfig> channels)
    {
        // Channels are checked in the order given. A Cloudinary channel lacking either value is
        // skipped, and a later one can still answer.
        foreach (var channel in channels.Where(c => c.Provider.Equals("qr", StringComparison.OrdinalIgnoreCase)))
        {
            // Goes by the resolved service, not the raw Service setting.
            if (Resolve(channel).Id != "Cloudinary")
            {
                continue;
            }
            if (channel.Settings.TryGetValue("CloudName", out var cloud) && !string.IsNullOrWhiteSpace(cloud)
                && channel.Settings.TryGetValue("UploadPreset", out var preset) && !string.IsNullOrWhiteSpace(preset))
            {
                // Both values are returned trimmed of surrounding spaces.
                return (cloud.Trim(), preset.Trim());
            }
        }
        return null;
    }

    /// <summary>
    /// One shared field in all three SMS services. It has the same key in each, so a value typed
    /// once survives switching between them. It is not required, so Missing never lists it.
    /// </summary>
    private static readonly DeliveryField PublicPhotoBaseUrl = new(
        "PublicPhotoBaseUrl",
        "Public photo address (optional)",
        "Where the booth's photo server can be reached from the internet, such as an ngrok or Cloudflare Tunnel " +
        "to this PC. With it, links work off the venue's wifi and the picture itself can travel in a text. " +
        "Without it, texts carry a link that works on the venue's wifi. Not needed when the QR channel uses Cloudinary.",
        Required: false);

    /// <summary>
    /// Within each protocol, this order is the Search dialog's order, and the first entry is the
    /// default. Resolve and CloudinaryOf look services up by id, so renaming an id breaks them.
    /// Channel is matched case-insensitively against a channel's Provider.
    /// </summary>
    public static readonly IReadOnlyList<DeliveryService> All =
    [
        new(
            Channel: "Sms",
            Id: "Textbelt",
            Name: "Textbelt",
            Cost: "About 6¢ a text ($3 buys 50). No number to rent, nothing to get approved.",
            Setup: "Buy a key at textbelt.com and paste it here. Texts carry a link to the photo. " +
                   "The picture itself cannot travel in a Textbelt message.",
            Fields:
            [
                new DeliveryField(
                    "TextbeltKey",
                    "Textbelt key",
                    "From textbelt.com after buying a pack. The key 'textbelt' sends one free text a day for trying it out.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                PublicPhotoBaseUrl,
            ],
            Site: "https://textbelt.com"),

        new(
            Channel: "Sms",
            Id: "ClickSend",
            Name: "ClickSend",
            Cost: "About 3¢ a text, 7¢ a picture message. Pay as you go, with no monthly fee or contract.",
            Setup: "Sign up at clicksend.com, top up, and copy the API key from the dashboard. Picture messages " +
                   "need a public copy of the photo (Cloudinary on the QR channel, or a public address below) " +
                   "and a dedicated number from ClickSend.",
            Fields:
            [
                new DeliveryField(
                    "ClickSendUsername",
                    "ClickSend username",
                    "The username you sign in to clicksend.com with."),
                new DeliveryField(
                    "ClickSendApiKey",
                    "ClickSend API key",
                    "In the ClickSend dashboard, under API Credentials.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                new DeliveryField(
                    "ClickSendFrom",
                    "From (optional)",
                    "A dedicated number bought in ClickSend, in full international form such as +15615550123. " +
                    "Leave empty to send from ClickSend's shared numbers, which work for a link but not for a picture message.",
                    Required: false),
                PublicPhotoBaseUrl,
            ],
            Site: "https://www.clicksend.com"),

        new(
            Channel: "Sms",
            Id: "Twilio",
            Name: "Twilio",
            Cost: "About 1.2¢ a text, 2¢ a picture message, plus $1.15 a month for the number and a one-time " +
                  "10DLC registration ($4-$50) that can take days to approve.",
            Setup: "Create an account at twilio.com, buy a number, and register it for A2P 10DLC before it " +
                   "delivers reliably.",
            Fields:
            [
                new DeliveryField(
                    "TwilioAccountSid",
                    "Twilio Account SID",
                    "From the Twilio console dashboard. It begins with AC."),
                new DeliveryField(
                    "TwilioAuthToken",
                    "Twilio Auth Token",
                    "The secret beside the Account SID. It is stored unencrypted on this PC, and an exported profile leaves it behind unless you check the box that includes it.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                new DeliveryField(
                    "TwilioFromNumber",
                    "Twilio number",
                    "The number guests receive the message from, in full international form such as +15615550123. It has to be a number bought in your Twilio account."),
                PublicPhotoBaseUrl,
            ],
            Site: "https://www.twilio.com"),

        new(
            Channel: "Email",
            Id: "Brevo",
            Name: "Brevo",
            Cost: "Free for 300 emails a day, forever. $9 a month beyond that.",
            Setup: "Sign up at brevo.com, confirm your sending address from the email they send you, and copy " +
                   "an API key from SMTP & API. About five minutes.",
            Fields:
            [
                new DeliveryField(
                    "BrevoApiKey",
                    "Brevo API key",
                    "In Brevo, open SMTP & API, then API Keys, then Generate a new key.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                new DeliveryField(
                    "FromAddress",
                    "From address",
                    "The address guests see the photo arrive from. It has to be one Brevo has verified."),
                new DeliveryField(
                    "FromName",
                    "From name (optional)",
                    "What shows beside the address, like your booth or event name.",
                    false,
                    "",
                    DeliveryFieldKind.Text,
                    false),
            ],
            Site: "https://www.brevo.com"),

        new(
            Channel: "Email",
            Id: "Smtp",
            Name: "Your own mailbox (SMTP)",
            Cost: "Free with a mailbox you already have. Gmail allows about 500 a day.",
            Setup: "Use the outgoing mail settings your provider publishes. Gmail and most others need an app " +
                   "password rather than your real one, made under your account's security settings.",
            Fields:
            [
                new DeliveryField(
                    "SmtpHost",
                    "SMTP host",
                    "The outgoing mail server, like smtp.gmail.com. Your mail provider publishes it.",
                    true,
                    "",
                    DeliveryFieldKind.Text,
                    false),
                new DeliveryField(
                    "SmtpPort",
                    "SMTP port",
                    "587 for most providers. 465 for older SSL-only servers. 25 is blocked on most networks.",
                    true,
                    "587",
                    DeliveryFieldKind.Text,
                    false),
                new DeliveryField(
                    "Username",
                    "Username",
                    "Usually the full email address."),
                new DeliveryField(
                    "Password",
                    "Password",
                    "Use an app password from your mail provider rather than your real one, so it can be revoked " +
                    "on its own. It is stored unencrypted on this PC, and an exported profile leaves it behind " +
                    "unless you check the box that includes it.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                new DeliveryField(
                    "FromAddress",
                    "From address",
                    "What guests see the photo arrive from. Most providers require it to match the account signing in."),
                new DeliveryField(
                    "UseSsl",
                    "Use SSL",
                    "On for almost every provider.",
                    false,
                    "true",
                    DeliveryFieldKind.Toggle,
                    false),
            ],
            Site: ""),

        new(
            Channel: "Email",
            Id: "SendGrid",
            Name: "SendGrid",
            Cost: "Free for a 60-day trial (100 a day), then $19.95 a month.",
            Setup: "Sign up at sendgrid.com, verify a single sender address, and create an API key with Mail Send permission.",
            Fields:
            [
                new DeliveryField(
                    "SendGridApiKey",
                    "SendGrid API key",
                    "In SendGrid, open Settings, then API Keys, then Create. It is shown once, so paste it here straight away.",
                    true,
                    "",
                    DeliveryFieldKind.Secret,
                    false),
                new DeliveryField(
                    "FromAddress",
                    "From address",
                    "A sender SendGrid has verified."),
                new DeliveryField(
                    "FromName",
                    "From name (optional)",
                    "What shows beside the address.",
                    false,
                    "",
                    DeliveryFieldKind.Text,
                    false),
            ],
            Site: "https://www.twilio.com/en-us/sendgrid"),

        new(
            Channel: "Qr",
            Id: "Local",
            Name: "This PC, over the venue wi-fi",
            Cost: "Free.",
            Setup: "Nothing to sign up for. Guests must be on the same wi-fi as the booth, and the links stop " +
                   "working when the booth is switched off.",
            Fields:
            [
                new DeliveryField(
                    "Port",
                    "Local server port",
                    "Any unused port above 1024. Change it only if something else on this PC already uses 8787.",
                    false,
                    "8787",
                    DeliveryFieldKind.Text,
                    false),
            ],
            Site: ""),

        new(
            Channel: "Qr",
            Id: "Cloudinary",
            Name: "Cloudinary (photos hosted online)",
            Cost: "Free for about 25 GB a month, which is thousands of strips. $99 a month beyond that.",
            Setup: "Sign up at cloudinary.com, then open Settings, then Upload, and add an upload preset with its " +
                   "signing mode set to Unsigned. Paste the cloud name and the preset name here. Links open anywhere, " +
                   "and the text channels use the same public copy to send the picture itself.",
            Fields:
            [
                new DeliveryField(
                    "CloudName",
                    "Cloud name",
                    "Shown at the top of the Cloudinary dashboard."),
                new DeliveryField(
                    "UploadPreset",
                    "Upload preset",
                    "The name of an upload preset with Signing mode set to Unsigned."),
            ],
            Site: "https://cloudinary.com"),
    ];
}
