// Stand-in for AForge.NET's FilterInfo (not served here): only what GalnoRel.Camera calls.
namespace AForge.Video.DirectShow;

/// <summary>A device's display name and the moniker that opens it.</summary>
public class FilterInfo
{
    public FilterInfo(string name, string monikerString)
    {
        Name = name;
        MonikerString = monikerString;
    }

    public string Name { get; }

    public string MonikerString { get; }
}
