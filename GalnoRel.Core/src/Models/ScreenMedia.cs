/*
 * Sorts a screen-design file by its extension into animated GIF, video or still image, and tells
 * whether the extension is one the screens accept; every extension check ignores case. KindOf
 * falls back to Image for unknown extensions, so only IsSupported tells an accepted file from any
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalnoRel.Core.Models;

/// <summary>File-kind decisions for a screen design, in one place.</summary>
public static class ScreenMedia
{
    /// <summary>
    /// Keep these sets above AllExtensions: static initializers run in text order, and
    /// AllExtensions copies them once; the dialog filter string lists the same extensions
    /// separately.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv",
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp",
    };

    public static ScreenMediaKind KindOf(string path)
    {
        var extension = Path.GetExtension(path ?? "");
        // ".gif" sits in neither set, so it is tested first; "a.Gif" gives AnimatedGif.
        if (string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase))
            return ScreenMediaKind.AnimatedGif;
        // Anything not in the video set, even ".txt" or no extension, comes out as Image.
        return VideoExtensions.Contains(extension) ? ScreenMediaKind.Video : ScreenMediaKind.Image;
    }

    /// <summary>
    /// "clip.MOV" is true, "notes.txt" false; a null path is read as empty and gives false.
    /// </summary>
    public static bool IsSupported(string path) =>
        AllExtensions.Contains(Path.GetExtension(path ?? ""), StringComparer.OrdinalIgnoreCase);

    /// <summary>Every filter the media file dialogs should offer, first one selected.</summary>
    public static string FileDialogFilter =>
        "Screen designs|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.gif;*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv"
        + "|Still images|*.jpg;*.jpeg;*.png;*.bmp;*.webp"
        + "|Animated|*.gif;*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv"
        + "|All files|*.*";

    /// <summary>An actual collection rather than a lazy sequence.</summary>
    public static IReadOnlyCollection<string> AllExtensions { get; } =
        ImageExtensions.Concat(VideoExtensions).Append(".gif").ToArray();
}
