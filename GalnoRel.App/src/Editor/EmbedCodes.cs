using GalnoRel.Core.Cloud;

namespace GalnoRel.App.Editor;

/// <summary>
/// What to paste into a website to show the live monitor page, worded for the site it goes on.
/// </summary>
internal static class EmbedCodes
{
    /// <summary>
    /// The code for one platform. Google Sites embeds a page by its address, so it gets the address
    /// alone; every other site takes the frame. Without an address there is nothing to embed yet.
    /// </summary>
    public static string For(string platform, string? url, bool fleet)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "The page has no address yet. Set up the cloud with a Public address under Delivery > Cloud.";
        if (platform == "Google Sites") return url;
        // The fleet page lists every booth, so it is given more height than one booth's page.
        return CloudPaths.EmbedCode(url, fleet ? "All booths" : "Booth status", fleet ? 900 : 640);
    }
}
