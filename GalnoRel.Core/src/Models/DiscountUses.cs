using System.Text.Json;

namespace GalnoRel.Core.Models;

/// <summary>
/// How often each code has been used, per profile, kept in its own file rather than inside
/// Profile.
/// </summary>
/// <remarks>
/// Of and Count both run under one lock, which covers the dictionaries and the file.
/// </remarks>
public sealed class DiscountUses(string path)
{
    /// <summary>
    /// Per-user location, so each Windows account on the booth keeps its own counts.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalnoRel", "discount-uses.json");

    private readonly string _path = path;
    /// <summary>
    /// Loaded once, at construction. A missing, unreadable or malformed file starts with no counts
    /// instead of failing.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, DiscountUse>> _uses =
        LoadOrEmpty(path);
    private readonly object _lock = new();

    private static Dictionary<string, Dictionary<string, DiscountUse>> LoadOrEmpty(string path)
    {
        try
        {
            return path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, DiscountUse>>>(
                    File.ReadAllText(path))
                    ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or JsonException)
        {
            // Only I/O, permission and JSON failures are swallowed here; anything else still
            // propagates.
            return [];
        }
    }

    /// <summary>
    /// What this code has done. An unused code is none, not an error: the limits read it same as
    /// a code counted zero times.
    /// </summary>
    public DiscountUse Of(string profileId, string code)
    {
        lock (_lock)
            return _uses.TryGetValue(profileId, out var byCode)
                && byCode.TryGetValue(DiscountCodeRules.Normalize(code), out var use)
                    ? use
                    : DiscountUse.None;
    }

    /// <summary>
    /// One more use, and the timestamp that anchors LastsDays. FirstUsedUtc is kept, so the
    /// lifetime runs from the first use rather than from every one.
    /// </summary>
    public void Count(string profileId, string code, DateTime now)
    {
        lock (_lock)
        {
            if (!_uses.TryGetValue(profileId, out var byCode))
                _uses[profileId] = byCode = [];
            // Keyed by the normalized code, so "sum-2" and "SUM 2" add to the same count.
            var key = DiscountCodeRules.Normalize(code);
            var previous = byCode.GetValueOrDefault(key, DiscountUse.None);
            // FirstUsedUtc is set on the first use and never moved afterwards.
            byCode[key] = new DiscountUse(
                previous.Used + 1,
                previous.FirstUsedUtc ?? now.ToUniversalTime());
            // With a null path, counts live in memory only.
            if (_path is null)
                return;
            // The whole dictionary is written to a temp file and moved over the old one, so an
            // interrupted save leaves the previous file whole. A failed save keeps the in-memory
            // count, and the next Count rewrites everything.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_uses));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
