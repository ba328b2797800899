/*
 * Sends a text through Textbelt's HTTP endpoint as one form-encoded POST carrying the phone
 * number, the message and the key. The message is built around the link PhotoLinks gives for the
 * photo, and no media is attached, so the text only points at a page or at an attendant. A failed
 * send throws: either an HTTP error status or a JSON reply whose "success" is not true.
 */
using System.Text.Json;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

public sealed class TextbeltSmsProvider : IDeliveryProvider
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _key;
    private readonly PhotoLinks _links;
    private readonly string? _message;

    public string Channel => "Sms";

    public TextbeltSmsProvider(string key, PhotoLinks links, MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Textbelt needs a key.", nameof(key));
        }

        // Trimmed so that stray whitespace copied into the settings is not posted as part of the
        // key.
        _key = key.Trim();
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _message = messaging?.SmsMessage;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        }

        ArgumentNullException.ThrowIfNull(imageData);

        var link = await _links.ForAsync(imageData, ct);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["phone"] = recipient,
            ["message"] = BuildMessage(link, _message),
            ["key"] = _key,
        });

        using var response = await Http.PostAsync("https://textbelt.com/text", content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(body);
        // Only a JSON boolean true counts; a missing property, false, or a string "true" all fall
        // through to the error.
        if (document.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
        {
            return;
        }

        var error = document.RootElement.TryGetProperty("error", out var message)
            ? message.GetString()
            : "unknown error";
        throw new InvalidOperationException($"Textbelt did not send the text: {error}");
    }

    internal static string BuildMessage(PhotoLink link, string? template = null)
    {
        // The operator's template is skipped here, because the template is formatted around a link
        // that does not exist.
        if (link.ViewUrl is null)
        {
            return $"Thanks for using {Brand.Name}. Your photos are saved on the booth - ask an attendant if you would like a copy.";
        }

        // The wifi note is appended after whatever the template produces.
        return DeliveryText.Sms(template, link.ViewUrl)
            + (link.OnVenueWifiOnly ? "  (open this while you are on the venue's wifi)" : "");
    }
}
