/*
 * Records one swapped strip overlay by its path, file name and UTC time. Clone returns a separate
 * instance holding the same three values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// One swapped strip overlay.
/// </summary>
public sealed class StripOverlaySwap
{
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime Utc { get; set; }

    public StripOverlaySwap Clone() => new() { Path = Path, FileName = FileName, Utc = Utc };
}
