// Stand-in for AForge.NET's FilterInfoCollection (not served here): only what GalnoRel.Camera calls.
// There is no DirectShow here, so the video input category lists the one stand-in device.
namespace AForge.Video.DirectShow;

/// <summary>The devices of one filter category.</summary>
public class FilterInfoCollection
{
    private readonly List<FilterInfo> _filters = new();

    public FilterInfoCollection(Guid category)
    {
        if (category == FilterCategory.VideoInputDevice)
        {
            _filters.Add(new FilterInfo(VideoCaptureDevice.StandInName, VideoCaptureDevice.StandInMoniker));
        }
    }

    public int Count => _filters.Count;

    public FilterInfo this[int index] => _filters[index];
}
