using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// Object keys, and the guest link built from one.
///
/// This class is the only place the guest URL is assembled, which keeps everything that hands
/// out a link agreeing about it. It also owns the link pattern rules.
///
/// Layout: session folders are under <c>s/</c>, and the monitor pages are under <c>booth/</c>.
/// A link pattern may not start with either folder.
/// </summary>
public static class CloudPaths
{
    /// <summary>
    /// LinkPatternProblem compares a pattern's first segment with these prefixes after trimming the
    /// slash, so each must keep exactly one trailing slash.
    /// </summary>
    public const string SessionPrefix = "s/";
    public const string BoothPrefix = "booth/";

    /// <summary>The token in a link pattern, replaced with the session code.</summary>
    public const string CodeToken = "{code}";

    /// <summary>The folder content-named shared assets are written to.</summary>
    public const string SitePrefix = "site/";

    /// <summary>The printable strip.</summary>
    public const string StripFile = "strip.jpg";

    /// <summary>The animated gif.</summary>
    public const string AnimationFile = "animation.gif";

    /// <summary>The video loop.</summary>
    public const string VideoFile = "video.mp4";

    /// <summary>The raw loop recording.</summary>
    public const string RecordingFile = "recording.mp4";

    /// <summary>The sidecar audio track for <see cref="RecordingFile"/>.</summary>
    public const string RecordingAudioFile = "recording-audio.mp4";

    /// <summary>The session manifest.</summary>
    public const string ManifestFile = "session.json";

    /// <summary>The private record file.</summary>
    public const string PrivateRecordFile = "record.json";

    /// <summary>The session's gallery page.</summary>
    public const string GalleryPageFile = "index.html";

    /// <summary>The durable status record for one booth.</summary>
    public const string StatusFile = "status.json";

    /// <summary>The page for one booth on its own.</summary>
    public const string MonitorPageFile = "monitor.html";

    /// <summary>The index the fleet page is built from.</summary>
    public const string IndexFile = "index.json";

    /// <summary>The page that lists every booth and shows the chosen one.</summary>
    public const string FleetPageFile = "fleet.html";

    /// <summary>One booth's current status record.</summary>
    public static string Status(string monitorKey, string boothId) =>
        MonitorRoot(monitorKey) + boothId + "/" + StatusFile;

    /// <summary>One booth's own monitor page.</summary>
    public static string MonitorPage(string monitorKey, string boothId) =>
        MonitorRoot(monitorKey) + boothId + "/" + MonitorPageFile;

    /// <summary>One file in a booth's folder, for any of the supporting scripts.</summary>
    public static string MonitorFile(string monitorKey, string boothId, string relative) =>
        MonitorRoot(monitorKey) + boothId + "/" + relative;

    /// <summary>The index the fleet page is built from. One key covers every booth.</summary>
    public static string Index(string monitorKey) => MonitorRoot(monitorKey) + IndexFile;

    /// <summary>The fleet page itself.</summary>
    public static string FleetPage(string monitorKey) => MonitorRoot(monitorKey) + FleetPageFile;

    /// <summary>
    /// The monitor prefix for one key: the booth folder followed by a private link key, so the
    /// monitor pages cannot be found without knowing the key.
    /// </summary>
    public static string MonitorRoot(string monitorKey)
    {
        // A blank key throws here. MonitorUrl and FleetUrl check for one first and return null
        // instead.
        if (string.IsNullOrWhiteSpace(monitorKey))
        {
            throw new ArgumentException("The monitor pages need a private link key.", nameof(monitorKey));
        }

        return BoothPrefix + monitorKey + "/";
    }

    /// <summary>The public link to a booth's monitor page, or null without a key.</summary>
    public static string? MonitorUrl(string? publicBaseUrl, string? monitorKey, string boothId) =>
        string.IsNullOrWhiteSpace(monitorKey)
            ? null
            : PublicUrl(publicBaseUrl, MonitorPage(monitorKey!, boothId));

    /// <summary>The public link to the fleet page, or null without a key.</summary>
    public static string? FleetUrl(string? publicBaseUrl, string? monitorKey) =>
        string.IsNullOrWhiteSpace(monitorKey)
            ? null
            : PublicUrl(publicBaseUrl, FleetPage(monitorKey));

    /// <summary>An iframe that embeds a page, at least 200 pixels high.</summary>
    public static string EmbedCode(string url, string title, int height)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        // Double quotes become single quotes so the title cannot close its own attribute.
        var safeTitle = (title ?? "").Replace("\"", "'").Trim();
        // The height never drops below 200: asking for 120 gives 200 in both the attribute and the
        // min-height.
        var minHeight = Math.Max(200, height);
        return $"<iframe src=\"{url}\" width=\"100%\" height=\"{minHeight}\" " +
               $"style=\"display:block;width:100%;height:85vh;min-height:{minHeight}px;border:0;border-radius:12px\" " +
               "loading=\"lazy\" referrerpolicy=\"no-referrer\" allow=\"fullscreen\" title=\"" + safeTitle + "\"></iframe>";
    }

    /// <summary>The gallery URL handed to a guest.</summary>
    public static string? GuestLink(string? publicBaseUrl, string code, string? linkPattern = null) =>
        string.IsNullOrWhiteSpace(publicBaseUrl)
            ? null
            : publicBaseUrl.TrimEnd('/') + "/" + (ShortLinkKey(linkPattern, code) ?? GalleryPage(code));

    // A segment of letters, digits, dashes, and underscores. Nothing else: no dots (which would
    // allow ".."), no slashes beyond the separators, and no percent-encoding -- a key that
    // renders as a different URL is a key that points at somebody else's photos.
    private static readonly Regex CleanPath = new("^[A-Za-z0-9_-]+(/[A-Za-z0-9_-]+)*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Why a link pattern is not acceptable, or null if it is -- worded for the customer, not a
    /// developer. Kept here rather than with the settings page so the same rule guards the
    /// value everywhere it is read.
    /// </summary>
    public static string? LinkPatternProblem(string? pattern)
    {
        // A pattern that is empty, blank or only slashes is acceptable and means no pattern;
        // ShortLinkKey then falls back to the gallery page.
        var trimmed = (pattern ?? "").Trim().Trim('/');
        if (trimmed.Length == 0)
        {
            return null;
        }

        var at = trimmed.IndexOf(CodeToken, StringComparison.OrdinalIgnoreCase);
        // The token is matched ignoring case, so "{CODE}" counts. A second copy anywhere after the
        // first is rejected.
        if (at < 0 || trimmed.IndexOf(CodeToken, at + 1, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Put {code} in it once, where the session code goes.";
        }
        // Braces are outside CleanPath, so the token is swapped for plain letters before matching.
        // "p/{code}" is checked as "p/CODE" and passes.
        if (!CleanPath.IsMatch(trimmed.Remove(at, CodeToken.Length).Insert(at, "CODE")))
        {
            return "Use only letters, numbers, - and _, with / between parts.";
        }
        // The first segment is compared with "s" and "booth" ignoring case, so "S/{code}" is
        // refused and short links cannot land in session or monitor folders.
        var first = trimmed.Split('/')[0];
        if (first.Equals(SessionPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ||
            first.Equals(BoothPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            return $"It cannot start with \"{first}/\". The booth uses that folder.";
        }
        return null;
    }

    /// <summary>
    /// The object key that serves this session under a pattern, or null when the pattern is
    /// missing or unusable -- which means the gallery page's own address, so every code still
    /// opens. A safety net, not a way around <see cref="LinkPatternProblem"/>.
    /// </summary>
    public static string? ShortLinkKey(string? pattern, string code)
    {
        // The check trims on its own, so the untrimmed pattern can be passed to it directly.
        if (string.IsNullOrWhiteSpace(pattern) || LinkPatternProblem(pattern) != null)
        {
            return null;
        }

        var trimmed = pattern.Trim().Trim('/');
        // Always found, because the check above has already required the token exactly once.
        var at = trimmed.IndexOf(CodeToken, StringComparison.OrdinalIgnoreCase);
        // Only the pattern is validated; the code goes in as given. "p/{code}" with "AB12" becomes
        // "p/AB12".
        return trimmed.Remove(at, CodeToken.Length).Insert(at, code);
    }

    /// <summary>
    /// The page a short link object holds: a meta refresh, a script redirect, and a plain link
    /// to the destination for anything that runs no script.
    /// </summary>
    public static string RedirectPage(string fullUrl)
    {
        // The encoded form serves both the meta refresh attribute and the link text.
        var encoded = System.Net.WebUtility.HtmlEncode(fullUrl);
        // The JSON form is a quoted script string. Escaping "</" keeps a URL containing
        // "</script>" from ending the script block early.
        var script = System.Text.Json.JsonSerializer.Serialize(fullUrl)
            .Replace("</", "<\\/", StringComparison.Ordinal);
        return "<!doctype html><html><head><meta charset=\"utf-8\">" +
               "<meta name=\"robots\" content=\"noindex\">" +
               "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
               $"<title>Your photos</title><meta http-equiv=\"refresh\" content=\"0;url={encoded}\">" +
               $"<script>location.replace({script})</script></head>" +
               $"<body><a href=\"{encoded}\">Your photos</a></body></html>";
    }

    /// <summary>
    /// The key a shared asset is written to, named after a hash of its content, so a changed
    /// file always gets a new key and a cached copy can never serve the old one.
    /// </summary>
    public static string SiteAsset(byte[] content, string extension)
    {
        var digest = System.Security.Cryptography.SHA256.HashData(content);
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        // The key keeps 16 hex characters, 64 bits of the SHA-256. The extension gains a dot if it
        // lacks one and is lowercased, so "PNG" becomes ".png".
        return SitePrefix + Convert.ToHexString(digest)[..16].ToLowerInvariant() + ext.ToLowerInvariant();
    }

    /// <summary>
    /// The code is used unchanged. Every per-session key below hangs off this folder.
    /// </summary>
    public static string SessionFolder(string code) => SessionPrefix + code + "/";

    public static string Strip(string code) => SessionFolder(code) + StripFile;
    public static string Manifest(string code) => SessionFolder(code) + ManifestFile;
    public static string Animation(string code) => SessionFolder(code) + AnimationFile;
    public static string Video(string code) => SessionFolder(code) + VideoFile;
    public static string Recording(string code) => SessionFolder(code) + RecordingFile;
    public static string RecordingAudio(string code) => SessionFolder(code) + RecordingAudioFile;

    // A random suffix, deliberately: the key cannot be worked out from the session code.
    public static string PrivateRecord(string code) =>
        SessionPrefix + "_records/" + code + "-" +
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ".json";

    public static string GalleryPage(string code) => SessionFolder(code) + GalleryPageFile;

    /// <summary>A session's photo, by index.</summary>
    public static string Photo(string code, int index) => SessionFolder(code) + $"IMG_{index}.jpg";

    /// <summary>A session's original shot, by index.</summary>
    public static string Original(string code, int index) => SessionFolder(code) + $"ORIG_{index}.jpg";

    /// <summary>A finished link, or null without a public base URL.</summary>
    public static string? PublicUrl(string? publicBaseUrl, string key) =>
        string.IsNullOrWhiteSpace(publicBaseUrl)
            ? null
            : publicBaseUrl.TrimEnd('/') + "/" + key.TrimStart('/');

    /// <summary>
    /// The monitor pages in the older layout: directly under the booth folder, without a
    /// private link key.
    /// </summary>
    public static class Legacy
    {
        /// <summary>
        /// These are the same file names as the keyed layout, one folder higher:
        /// booth/{boothId}/status.json rather than booth/{key}/{boothId}/status.json.
        /// </summary>
        public static string Status(string boothId) => BoothPrefix + boothId + "/" + StatusFile;
        public static string MonitorPage(string boothId) => BoothPrefix + boothId + "/" + MonitorPageFile;
        public static string Index => BoothPrefix + IndexFile;
        public static string FleetPage => BoothPrefix + FleetPageFile;
    }
}
