using System.Text.Json;

namespace GalnoRel.Core.Models;

/// <summary>
/// Overlay swaps for print designs: which designs can take one, where their files live, and how a swap request from
/// the server is read and checked.
/// </summary>
public static class OverlaySwaps
{
    /// <summary>
    /// 15 × 1024 × 1024 bytes, which is 15 MiB.
    /// </summary>
    public const int MaxBytes = 15728640;
    /// <summary>
    /// IsRemoteFile skips Folder.Length + 1 characters after checking its own literal
    /// "assets/remote/swap-" prefix, so the two must stay in step.
    /// </summary>
    public const string Folder = "assets/remote";

    /// <summary>
    /// Every print design the profile lays out, the default first and the rest by name, with its photo windows and
    /// the text windows that change per session, in pixels.
    /// </summary>
    public static IReadOnlyList<OverlayDesign> Designs(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // With the strip layout off, no design is listed, named ones included.
        if (!profile.StripLayout.Enabled)
        {
            return [];
        }
        // The default print has key "" and stays first. Named designs follow in case-insensitive
        // order, and any design without photo slots is dropped. Windows are stored as fractions of
        // the strip, so X 0.25 on a strip 1200 px wide gives 300 px. Text windows carry photo
        // index 0.
        return [.. new[] { (Key: "", Value: profile.StripLayout) }
            .Concat(profile.StripDesigns.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase).Select(d => (d.Key, d.Value)))
            .Where(d => d.Value.Slots.Count > 0)
            .Select(d => new OverlayDesign(d.Key, d.Key.Length > 0 ? d.Key : "Default print", d.Value.StripPixelWidth,
                d.Value.StripPixelHeight, d.Value.OverlaySwap?.FileName, d.Value.OverlaySwap?.Utc,
                [.. d.Value.Slots.Select(s => new OverlayWindow(s.PhotoIndex,
                    (int)Math.Round(s.X * d.Value.StripPixelWidth), (int)Math.Round(s.Y * d.Value.StripPixelHeight),
                    (int)Math.Round(s.Width * d.Value.StripPixelWidth), (int)Math.Round(s.Height * d.Value.StripPixelHeight)))],
                d.Value.Dpi, null,
                [.. d.Value.Texts.Where(StripLayout.ChangesPerSession).Select(t => new OverlayWindow(0,
                    (int)Math.Round(t.X * d.Value.StripPixelWidth), (int)Math.Round(t.Y * d.Value.StripPixelHeight),
                    (int)Math.Round(t.Width * d.Value.StripPixelWidth), (int)Math.Round(t.Height * d.Value.StripPixelHeight)))]))];
    }

    /// <summary>The layout a print design holds, "" for the default print.</summary>
    public static StripLayout LayoutOf(Profile profile, string design) =>
        design.Length > 0 ? profile.StripDesigns.GetValueOrDefault(design) : profile.StripLayout;

    /// <summary>The file a design's overlay is published as. Names can hold any characters, so the file name is
    /// kept to letters, digits, and dashes, with a short hash of the name.</summary>
    public static string TemplateFile(string design)
    {
        // Non-ASCII letters also become dashes. Only dashes at the ends are trimmed, so "Summer
        // Gala!" gives "summer-gala".
        var name = new string(design.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (name.Length > 40)
        {
            name = name[..40];
        }
        // The hash is taken from the raw name, so names that clean to the same text, such as "A B"
        // and "a-b", still get different files. Eight hex characters keep 32 bits.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(design)))[..8].ToLowerInvariant();
        // A name with nothing left after cleaning, such as "" or "!!!", is filed as "default".
        return $"designs/{(name.Length > 0 ? name : "default")}-{hash}.png";
    }

    /// <summary>Puts an overlay swap on a design, or clears it with null, and mirrors it between the profile's
    /// active layout and the design it was taken from. "" is the default print.</summary>
    public static bool Set(Profile profile, string design, StripOverlaySwap? swap)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The default print is the active layout. When it was taken from a named design, that
        // design gets the same swap, each side from its own Clone() call.
        if (design.Length == 0)
        {
            profile.StripLayout.OverlaySwap = swap?.Clone();
            if (profile.StripLayoutDesignName is { Length: > 0 } name &&
                profile.StripDesigns.TryGetValue(name, out var mirrored))
            {
                mirrored.OverlaySwap = swap?.Clone();
            }
            // This returns true even when the named source design is gone.
            return true;
        }
        if (!profile.StripDesigns.TryGetValue(design, out var layout))
        {
            // An unknown design changes nothing.
            return false;
        }
        layout.OverlaySwap = swap?.Clone();
        // The match is ordinal only, so the active layout follows a named design only when its
        // recorded name is identical.
        if (string.Equals(profile.StripLayoutDesignName, design, StringComparison.Ordinal))
        {
            profile.StripLayout.OverlaySwap = swap?.Clone();
        }
        return true;
    }

    /// <summary>
    /// Whether the path is one of the swap PNG files, kept directly in the remote folder under one name shape.
    /// </summary>
    public static bool IsRemoteFile(string? path) =>
        path is not null && path.StartsWith("assets/remote/swap-", StringComparison.Ordinal) &&
        path.EndsWith(".png", StringComparison.Ordinal) &&
        !path.Contains("..", StringComparison.Ordinal) &&
        path.AsSpan(Folder.Length + 1).IndexOf('/') < 0;

    /// <summary>
    /// Reads a swap request: a design and either a revert, or an image link with its SHA-256 and a file name.
    /// Anything malformed returns null.
    /// </summary>
    public static OverlaySwapRequest? Parse(string? args)
    {
        if (string.IsNullOrWhiteSpace(args))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(args);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var design = Text(root, "design");
            if (design is null)
            {
                return null;
            }
            // Only a JSON true reverts. The string "true" or false goes on and then needs a link.
            if (root.TryGetProperty("revert", out var revert) && revert.ValueKind is JsonValueKind.True)
            {
                return new OverlaySwapRequest(design, null, null, null, true);
            }
            var url = Text(root, "url");
            var sha256 = Text(root, "sha256");
            // The hash must be exactly 64 hex digits in either case, and it is stored lowercased.
            if (url is null || sha256 is null || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
            {
                return null;
            }
            // Only the last path segment is kept, so "../a/b.png" becomes "b.png". The result is
            // cut to 80 characters.
            var file = Path.GetFileName(Text(root, "file") ?? "overlay.png");
            return new OverlaySwapRequest(design, url, sha256.ToLowerInvariant(), file.Length > 80 ? file[..80] : file, false);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Exception types other than these two are not caught.
            return null;
        }
    }

    /// <summary>
    /// A PNG on exactly the server's scheme, host, and port, in the file folder under its path, with no query or
    /// fragment.
    /// </summary>
    public static bool UrlAllowed(string? url, string server) => UrlAllowed(url, server, "png");

    /// <summary>The same check for a file with the given extension.</summary>
    public static bool UrlAllowed(string? url, string server, string extension)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var fileUri) || !Uri.TryCreate(server, UriKind.Absolute, out var serverUri))
        {
            return false;
        }
        // Uri fills in the default port when none is written, so for https an explicit 443 and an
        // omitted port compare equal. The server's trailing slash is dropped, so a server path
        // "/booth/" allows "/booth/file/Ab12.png". The extension goes into the pattern unescaped,
        // so "png|jpg" accepts either.
        return fileUri.Scheme == serverUri.Scheme && string.Equals(fileUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase) &&
            fileUri.Port == serverUri.Port && fileUri.Query.Length == 0 && fileUri.Fragment.Length == 0 &&
            System.Text.RegularExpressions.Regex.IsMatch(fileUri.AbsolutePath, "^" +
                System.Text.RegularExpressions.Regex.Escape(serverUri.AbsolutePath.TrimEnd('/')) +
                "/file/[A-Za-z0-9]{4,64}\\.(" + extension + ")$");
    }

    /// <summary>
    /// A value of any other JSON kind counts as absent.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String ? value.GetString() : null;
}
