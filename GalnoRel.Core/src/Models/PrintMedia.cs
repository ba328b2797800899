namespace GalnoRel.Core.Models;

/// <summary>
/// A roll of media: its name and its size.
///
/// Sizes are in inches.
/// </summary>
public sealed record PrintMedia(string Name, double WidthInches, double HeightInches)
{
    /// <summary>"4 × 6 in"</summary>
    public string Describe() => $"{WidthInches:0.##} × {HeightInches:0.##} in";

    /// <summary>"IDC-168 (4 × 6 in)", or just the size when there is no name.</summary>
    public string DescribeWithName() =>
        string.IsNullOrWhiteSpace(Name) ? Describe() : $"{Name} ({Describe()})";
}

/// <summary>
/// The media matched to a size, and whether it matched with width and height
/// swapped.
/// </summary>
public sealed record MediaMatch(PrintMedia Media, bool Rotated);

/// <summary>
/// Matches the size a layout wants against the rolls that are available, so the
/// size can be chosen from a list rather than typed in.
/// </summary>
public static class PrintMediaCatalog
{
    /// <summary>
    /// How far a roll's size may sit from the size a layout wants and still
    /// count as the same roll.
    /// </summary>
    public const double ToleranceInches = 0.25;

    /// <summary>
    /// The available roll that best matches a size, tried both ways round.
    ///
    /// Null means no roll is within tolerance of it.
    /// </summary>
    public static MediaMatch? Match(
        IEnumerable<PrintMedia> available,
        double widthInches,
        double heightInches,
        double toleranceInches = ToleranceInches)
    {
        // A null list or a non-positive size matches nothing, rather than throwing.
        if (available is null || widthInches <= 0 || heightInches <= 0) return null;

        // Drops null rolls and rolls with no size. ToList is there because the list is scanned
        // twice, once as drawn and once turned.
        var candidates = available
            .Where(m => m is not null && m.WidthInches > 0 && m.HeightInches > 0)
            .ToList();

        // Any in-tolerance match as drawn beats a closer turned one. Wanting 4 × 6 from rolls 4.2
        // × 6 and 6 × 4 gives 4.2 × 6, not rotated, even though 6 × 4 turned is exact.
        var asDrawn = Closest(candidates, widthInches, heightInches, toleranceInches);
        if (asDrawn is not null) return new MediaMatch(asDrawn, Rotated: false);

        // No match as drawn, so try it turned.
        var turned = Closest(candidates, heightInches, widthInches, toleranceInches);
        // Rotated tells the caller the image must be turned to fit this roll.
        return turned is null ? null : new MediaMatch(turned, Rotated: true);
    }

    /// <summary>The available roll a cut layout fits, or null when there is none.</summary>
    public static MediaMatch? MatchSheet(
        IEnumerable<PrintMedia> available,
        StripLayout layout,
        double toleranceInches = ToleranceInches)
    {
        // Unlike Match, a null layout throws instead of returning null.
        ArgumentNullException.ThrowIfNull(layout);
        return Match(available, layout.SheetWidthInches, layout.SheetHeightInches, toleranceInches);
    }

    /// <summary>
    /// The available rolls, nearest the size asked for first.
    ///
    /// Sorted by distance rather than filtered, so that when nothing is within
    /// tolerance the message can still name what the rolls actually are.
    /// </summary>
    public static IReadOnlyList<PrintMedia> Nearest(
        IEnumerable<PrintMedia> available,
        double widthInches,
        double heightInches,
        int count = 3)
    {
        // A null list gives an empty result rather than throwing.
        if (available is null) return [];

        // Each roll is ranked by whichever way round is closer. OrderBy is stable, so ties keep
        // input order. A count of zero or less gives an empty list.
        return available
            .Where(m => m is not null && m.WidthInches > 0 && m.HeightInches > 0)
            .OrderBy(m => Math.Min(
                Distance(m, widthInches, heightInches),
                Distance(m, heightInches, widthInches)))
            .Take(Math.Max(0, count))
            .ToList();
    }

    /// <summary>
    /// Tolerance applies to width and height separately, not to their sum. Wanting 4 × 6 at 0.25, a
    /// 4.2 × 6.2 roll passes with distance 0.4.
    /// </summary>
    private static PrintMedia? Closest(
        IReadOnlyList<PrintMedia> sizes, double widthInches, double heightInches, double toleranceInches)
    {
        PrintMedia? best = null;
        // Starting at MaxValue means the first roll within tolerance is always taken.
        var bestDistance = double.MaxValue;

        foreach (var media in sizes)
        {
            if (Math.Abs(media.WidthInches - widthInches) > toleranceInches) continue;
            if (Math.Abs(media.HeightInches - heightInches) > toleranceInches) continue;

            var distance = Distance(media, widthInches, heightInches);
            // Strictly closer only, so among equally close rolls the earliest one listed wins.
            if (distance >= bestDistance) continue;

            best = media;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>
    /// The sum of the width and height differences: 4.2 × 6.2 against 4 × 6 is 0.2 + 0.2 = 0.4.
    /// </summary>
    private static double Distance(PrintMedia media, double widthInches, double heightInches) =>
        Math.Abs(media.WidthInches - widthInches) + Math.Abs(media.HeightInches - heightInches);
}
