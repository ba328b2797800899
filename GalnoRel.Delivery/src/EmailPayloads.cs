using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core;

namespace GalnoRel.Delivery;

/// <summary>Builds the HTTP payloads shared by the email-API providers (Brevo, SendGrid).</summary>
internal static class EmailPayloads
{
    public const string Subject = "Your GalnoRel photo";
    public const string Body = "Thanks for stopping by! Your photo is attached.";

    /// <summary>The default "here are your photos" email when the operator has not branded one.</summary>
    public const string LinkSubject = "Your photos are ready";

    /// <summary>
    /// Shared by both email APIs so that null optional fields are omitted rather than sent as null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Keep the "+" in addresses like "name+tag@example.com"; the default encoder writes it as \u002B.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Plain-text body for an email that carries a link instead of an attached photo (sample/fallback).</summary>
    public static string PlainLinkBody(string viewUrl, string message) =>
        StyledText.Plain(message) + "\r\n\r\nView and download your photos here:\r\n" + viewUrl;

    /// <summary>
    /// A small, styled HTML body for the link email: a breezy greeting and a cheerful "View and download" button.
    /// It inlines the photo as a thumbnail (not for videos), so the customer can see it straight away.
    /// </summary>
    public static string HtmlLinkBody(string viewUrl, string? imageUrl, string message)
    {
        // Both URLs are HTML-escaped before going into attributes and text, because a quote in a
        // URL would otherwise end the href.
        var url = Escape(viewUrl);
        // An .mp4 URL gets no thumbnail because an img tag cannot show video; the extension check
        // ignores case.
        var preview = string.IsNullOrWhiteSpace(imageUrl) || imageUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            ? ""   // keep it light: the link is the main act, the thumbnail is a bonus.
            : $"<p><a href=\"{url}\"><img src=\"{Escape(imageUrl)}\" alt=\"Your photos\" style=\"max-width:100%;max-height:480px;border-radius:10px\"></a></p>";
        // The message goes through StyledText.Html rather than Escape, so the operator's
        // formatting is rendered as HTML.
        return "<div style=\"font-family:Segoe UI,Arial,sans-serif;text-align:center;color:#17202a\">"
            + $"<p style=\"font-size:16px\">{StyledText.Html(message, null)}</p>"
            + $"<p><a href=\"{url}\" style=\"display:inline-block;background:#1f9fca;color:#fff;padding:12px 26px;border-radius:999px;text-decoration:none;font-weight:bold\">View &amp; download</a></p>"
            + $"{preview}"
            + $"<p style=\"font-size:12px;color:#667\">{url}</p>"
            + "</div>";
    }

    /// <summary>
    /// The ampersand is replaced first; replacing it later would re-escape the entities made by the
    /// other replacements.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// The kind is detected from the bytes, not from a file name; anything unrecognised is named
    /// and typed as JPEG.
    /// </summary>
    public static (string FileName, string Mime) AttachmentFor(byte[] imageData) =>
        GalnoRel.Core.MediaFormat.Of(imageData) switch
        {
            GalnoRel.Core.MediaKind.Gif => ("photos.gif", "image/gif"),
            GalnoRel.Core.MediaKind.Mp4 => ("video.mp4", "video/mp4"),
            _ => ("photo.jpg", "image/jpeg")
        };

    /// <summary>
    /// Keeps the first 200 characters and adds "..."; a 250-character body becomes 203 characters.
    /// </summary>
    public static string Shorten(string text) => text.Length > 200 ? text[..200] + "..." : text;
}
