using System.IO;
using Microsoft.Web.WebView2.Core;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// The files a Custom Code page may load, served to its WebView from https://booth.example/:
/// the page's own folder, the profile's media under media/, and the booth API script this
/// program carries. Nothing outside those folders is ever answered.
/// </summary>
public static class CustomCodeHost
{
    /// <summary>The made-up origin a page runs on; the WebView sends every request for it here.</summary>
    public const string Origin = "https://booth.example/";

    /// <summary>
    /// The answer to one request: the file it names, or 404 when there is none or the path tries
    /// to leave its folder.
    /// </summary>
    public static CoreWebView2WebResourceResponse Serve(CoreWebView2Environment environment, string uri, string? folder, string mediaFolder)
    {
        // The query (a Try's cache breaker) and any fragment are not part of the file's name.
        var path = uri.Length > Origin.Length ? uri[Origin.Length..] : "";
        path = path.Split('?', '#')[0];
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        if (parts.Count == 0) return NotFound(environment);

        if (parts.Count == 1 && parts[0] == "booth-api.js")
            return Answer(environment, Resource("CustomCode.booth-api.js"), parts[0]);

        // media/<file> is the profile's media; everything else is the page's own folder.
        var root = parts[0] == "media" && parts.Count > 1 ? mediaFolder : folder;
        if (root is null) return NotFound(environment);
        var relative = Path.Combine(parts[0] == "media" && parts.Count > 1 ? parts.Skip(1).ToArray() : parts.ToArray());
        var rootFull = Path.GetFullPath(root);
        var file = Path.GetFullPath(Path.Combine(rootFull, relative));
        if (!file.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(file))
            return NotFound(environment);
        // Read whole, so the page's file is never held open while the author edits it.
        return Answer(environment, new MemoryStream(File.ReadAllBytes(file)), file);
    }

    /// <summary>A file this program carries: the booth API script and the starter page.</summary>
    public static Stream Resource(string name) =>
        typeof(CustomCodeHost).Assembly.GetManifestResourceStream(name)
        ?? throw new FileNotFoundException("This build does not carry " + name, name);

    private static CoreWebView2WebResourceResponse Answer(CoreWebView2Environment environment, Stream content, string name) =>
        environment.CreateWebResourceResponse(content, 200, "OK",
            "Content-Type: " + ContentType(name) + "\r\nCache-Control: no-store");

    private static CoreWebView2WebResourceResponse NotFound(CoreWebView2Environment environment) =>
        environment.CreateWebResourceResponse(null, 404, "Not Found", "");

    /// <summary>The content type a WebView needs to use a file, by its extension.</summary>
    private static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };
}
