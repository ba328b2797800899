namespace GalnoRel.Core.Models;

/// <summary>How a screen's picture area names the photo it shows - the word a
/// <see cref="PhotoPane"/> stores, which the picker writes and the player reads.
/// <para>The words run <c>all</c>, <c>last</c>, then each photo by number, in taking
/// order, so the number a designer keys in is the number the frame on screen counts.</para></summary>
public static class PhotoSelection
{
    /// <summary>Every picture of the session.</summary>
    public const string All = "all";

    /// <summary>The last picture taken - the pick a picture area starts on.</summary>
    public const string Last = "last";

    /// <summary>The word for one picture by its position - 1 is the first taken.</summary>
    public static string ForPhoto(int photoNumber) => photoNumber.ToString();

    /// <summary>Which photo of <paramref name="photosTaken"/> a pick names, as
    /// zero-based slots - every one, or the latest one, or the one named by number; an
    /// empty list if the number names no taken photo. Empty too when nothing has been
    /// taken. Zero-based because that is what a holder array over the session counts from.</summary>
    public static IReadOnlyList<int> SlotsFor(string target, int photosTaken)
    {
        // No photos taken gives an empty list for every pick, "all" included.
        if (photosTaken <= 0) return [];

        // An unset pick means every photo, as "all" does.
        var word = (target ?? "").Trim();
        // A blank pick is treated as "all", and Describe words it the same way.
        if (word.Length == 0 || word.Equals(All, StringComparison.OrdinalIgnoreCase))
            return Enumerable.Range(0, photosTaken).ToArray();

        // "last" is the latest photo taken.
        if (word.Equals(Last, StringComparison.OrdinalIgnoreCase)) return [photosTaken - 1];

        // With 3 taken, "2" gives [1], while "4", "0" and any other text give []. A number outside
        // the photos taken names nothing.
        return int.TryParse(word, out var number) && number >= 1 && number <= photosTaken
            ? [number - 1]
            : [];
    }

    /// <summary>What the words mean, as the few a designer reads where they set one.</summary>
    public static string Describe(string target)
    {
        var word = (target ?? "").Trim();
        if (word.Length == 0 || word.Equals(All, StringComparison.OrdinalIgnoreCase)) return "Every photo";
        if (word.Equals(Last, StringComparison.OrdinalIgnoreCase)) return "The last photo taken";
        // Describe has no photo count, so any number of 1 or more reads "Photo n". Zero, negatives
        // and other text are shown quoted, as typed.
        return int.TryParse(word, out var number) && number >= 1
            ? $"Photo {number}"
            : $"'{word}'";
    }

    /// <summary>Every pick on offer, most general first: all, last, then each photo
    /// of the session by number (at least one).</summary>
    public static IReadOnlyList<string> Choices(int photosPerSession)
    {
        // With 3 photos per session, this gives all, last, 1, 2, 3. A count of 0 or less still
        // offers "1".
        var choices = new List<string> { All, Last };
        for (var n = 1; n <= Math.Max(1, photosPerSession); n++)
            choices.Add(ForPhoto(n));
        return choices;
    }
}
