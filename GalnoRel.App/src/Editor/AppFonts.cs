using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// Every font the editor can offer: the ones that ship in the profile's
/// <c>fonts/</c> folder, then the fonts Windows already has. A profile
/// font is listed by scanning its directory and loading each font file in it.
/// </summary>
internal static class AppFonts
{
    // One load per profile folder, not one per combo box. The directory is
    // scanned every time (a font the user just added must show up), but
    // Fonts.GetFontFamilies is only called again when what is in the folder
    // has changed. Keyed by directory.
    private static readonly Dictionary<string, (string Signature, IReadOnlyList<FontFamily> Families)> ProfileFamilyCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One FontFamily per installed name, shared by every picker. Keys ignore case, so "arial" and
    /// "Arial" share one entry.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> InstalledFamilies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null when there is no profile or it has no SourceDirectory. Callers treat null as "no
    /// profile fonts".
    /// </summary>
    public static string? FontsDirectory(Profile? profile) =>
        profile?.SourceDirectory is { } source ? Path.Combine(source, "fonts") : null;

    /// <summary>
    /// The profile's own fonts, each resolved to its file. Only what parses as
    /// a real font is included; a broken file in the folder is skipped rather
    /// than breaking the picker for every family.
    /// </summary>
    public static IReadOnlyList<FontFamily> ProfileFamilies(Profile? profile)
    {
        var directory = FontsDirectory(profile);
        if (directory is null || !Directory.Exists(directory))
        {
            return Array.Empty<FontFamily>();
        }

        // Sorted so the signature does not depend on enumeration order. Families are listed in
        // file-name order.
        var files = Directory.EnumerateFiles(directory)
            .Where(file => file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .Select(file => new FileInfo(file))
            .ToList();

        // Name, length and write time are enough: a font file is added,
        // replaced or updated by writing it, and those change at least one.
        var signature = string.Join("|", files.Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"));
        // The lock covers only the lookup and the store. Two callers can both load one folder, and
        // the later store replaces the earlier.
        lock (ProfileFamilyCache)
        {
            if (ProfileFamilyCache.TryGetValue(directory, out var cached) && cached.Signature == signature)
            {
                return cached.Families;
            }
        }

        var families = new List<FontFamily>();
        foreach (var file in files)
        {
            try
            {
                // A .ttc can hold several families, hence AddRange.
                families.AddRange(Fonts.GetFontFamilies(new Uri(file.FullName, UriKind.Absolute)));
            }
            catch (Exception)
            {
                // Not a loadable font; leave it out of the list.
            }
        }

        lock (ProfileFamilyCache)
        {
            // A file that failed to load is still part of the signature. It is not retried until
            // it changes.
            ProfileFamilyCache[directory] = (signature, families);
        }

        return families;
    }

    /// <summary>
    /// The name a person actually sees: the family's en-us name, else its
    /// first name, else <see cref="FontFamily.Source"/>.
    /// </summary>
    public static string NameOf(FontFamily family) =>
        family.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var name)
            ? name
            : family.FamilyNames.Values.FirstOrDefault() ?? family.Source;

    /// <summary>
    /// The family that should draw <paramref name="name"/>. A profile one is
    /// preferred, because its file just arrived inside the profile and the
    /// machine may not have it installed at all.
    /// </summary>
    public static FontFamily Resolve(Profile? profile, string? name)
    {
        // A blank name falls back to Segoe UI.
        if (string.IsNullOrWhiteSpace(name))
        {
            return new FontFamily("Segoe UI");
        }

        // A profile family wins over an installed one with the same name. Among profile files, the
        // first in file-name order wins.
        foreach (var family in ProfileFamilies(profile))
        {
            if (string.Equals(NameOf(family), name, StringComparison.OrdinalIgnoreCase))
            {
                return family;
            }
        }

        // Not in the profile, so WPF looks the name up among installed fonts.
        return new FontFamily(name);
    }

    public static IReadOnlyList<string> InstalledNames() =>
        Fonts.SystemFontFamilies.Select(NameOf).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static FontFamily InstalledFamily(string name)
    {
        lock (InstalledFamilies)
        {
            if (!InstalledFamilies.TryGetValue(name, out var value))
            {
                InstalledFamilies[name] = value = new FontFamily(name);
            }

            return value;
        }
    }
}
