/*
 * Checks the HTML that GalleryPage.Build makes for an uploaded session, both the built-in gallery
 * and a custom page built from MicrositeSettings blocks. The tests work on the page's text,
 * checking titles, link markup, the order of blocks, which files appear and which buttons are left
 * out.
 */
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public sealed class GalleryPageTests
{
    /// <summary>
    /// File paths carry the s/code/ prefix, while the page links to bare file names.
    /// </summary>
    private static readonly SessionManifest Session = new()
    {
        Code = "ABCD2345",
        Files = ["s/ABCD2345/strip.jpg", "s/ABCD2345/IMG_1.jpg", "s/ABCD2345/animation.gif"],
    };

    [Fact]
    public void The_built_in_gallery_shows_every_picture_with_a_download()
    {
        // UseCustom is not set, so ShowPhotos and AllowDownload have no effect and every file gets
        // a download link.
        string page = GalleryPage.Build(Session, "Wedding", new MicrositeSettings { ShowPhotos = false, AllowDownload = false });

        Assert.Contains("<title>Wedding</title>", page);
        foreach (string file in new[] { "strip.jpg", "IMG_1.jpg", "animation.gif" })
            Assert.Contains($"<a class=\"btn\" href=\"{file}\" download>", page);
    }

    [Fact]
    public void The_custom_page_follows_its_blocks_and_choices_and_drops_unsafe_links()
    {
        var settings = new MicrositeSettings
        {
            UseCustom = true,
            Title = "Ana & Ben",
            ShowPhotos = false,
            AllowDownload = false,
            Blocks =
            [
                new MicrositeBlock { Kind = "heading", Text = "[b]<Thanks>[/b]" },
                new MicrositeBlock { Kind = "gallery" },
                new MicrositeBlock { Kind = "button", Text = "Book us", Url = "https://example.com/book", Primary = true },
                new MicrositeBlock { Kind = "button", Text = "Sneaky", Url = "javascript:alert(1)" },
            ],
        };

        string page = GalleryPage.Build(Session, "Wedding", settings);

        // The custom title replaces the default and is HTML-encoded.
        Assert.Contains("<title>Ana &amp; Ben</title>", page);
        // The [b] tags become a bold span, while the angle brackets in the text are encoded.
        Assert.Contains("<h1><span style=\"font-weight:700\">&lt;Thanks&gt;</span></h1>", page);
        // Heading, gallery and button appear in the order of their blocks.
        Assert.True(page.IndexOf("&lt;Thanks&gt;") < page.IndexOf("src=\"strip.jpg\"")
            && page.IndexOf("src=\"strip.jpg\"") < page.IndexOf("Book us"));
        // With ShowPhotos off, the gallery block shows the strip but not the single photo.
        Assert.DoesNotContain("IMG_1.jpg", page);
        Assert.DoesNotContain("download>", page);
        // The button whose Url uses the javascript: scheme is left out, text and all.
        Assert.DoesNotContain("Sneaky", page);
        // Primary adds the primary class to the button.
        Assert.Contains("class=\"btn primary\" href=\"https://example.com/book\"", page);
    }
}
