namespace GalnoRel.Delivery;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>The pieces every HTTP email send shares.</summary>
internal static class EmailPayloads
{
    /// <summary>
    /// Used by neither the attachment nor the link path here; both take their subject and body from
    /// DeliveryText.
    /// </summary>
    public const string Subject = "Your GalnoRel photo";
    public const string Body = "Thanks for stopping by! Your photo is attached.";

    /// <summary>The default subject line of the gallery email.</summary>
    public const string LinkSubject = "Your photos are ready";

    /// <summary>The text form: the message, then the gallery address.</summary>
    public static string PlainLinkBody(string viewUrl, string message) =>
        message + "\r\n\r\nView and download your photos here:\r\n" + viewUrl;

    /// <summary>
    /// The matching HTML - a real button, over their own photo when there is
    /// one (a video gets no preview). Inline styles only: email clients ignore
    /// stylesheets.
    /// </summary>
    public static string HtmlLinkBody(string viewUrl, string? imageUrl, string message)
    {
        // Escaped once and reused in both hrefs and the visible address line.
        string url = Escape(viewUrl);
        // An .mp4 address, or none, gets no img tag, since a video can't show as a preview image.
        string image = string.IsNullOrWhiteSpace(imageUrl) || imageUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            ? ""
            : "<p><a href=\"" + url + "\"><img src=\"" + Escape(imageUrl) +
              "\" alt=\"Your photos\" style=\"max-width:100%;border-radius:10px\"></a></p>";
        return
            "<div style=\"font-family:Segoe UI,Arial,sans-serif;text-align:center;color:#17202a\">" +
            "<p style=\"font-size:16px\">" + Escape(message) + "</p>" +
            image +
            "<p><a href=\"" + url + "\" style=\"display:inline-block;background:#1f9fca;color:#fff;" +
            "padding:12px 26px;border-radius:999px;text-decoration:none;font-weight:bold\">View &amp; download</a></p>" +
            "<p style=\"font-size:12px;color:#667\">" + url + "</p></div>";
    }

    /// <summary>
    /// Ampersands go first; escaping them last would turn the &amp;lt; and similar entities into
    /// &amp;amp;lt;.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Filename + MIME type for whatever <see cref="MediaFormat"/> sniffed out of
    /// the bytes, so a GIF or a video never goes out as "photo.jpg".
    /// </summary>
    public static (string filename, string mime) AttachmentFor(byte[] imageData) =>
        GalnoRel.Core.MediaFormat.Of(imageData) switch
        {
            GalnoRel.Core.MediaKind.Gif => ("photos.gif", "image/gif"),
            GalnoRel.Core.MediaKind.Video => ("video.mp4", "video/mp4"),
            _ => ("photo.jpg", "image/jpeg"),
        };

    /// <summary>Provider error bodies are sometimes long - keep the message short.</summary>
    public static string Shorten(string text) => text.Length > 200 ? text[..200] + "..." : text;

    /// <summary>
    /// Nulls are left out, and relaxed escaping keeps characters such as '+'
    /// literal in the serialized bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
