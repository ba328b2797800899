using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace GalnoRel.Camera;

/// <summary>
/// Opens a capture device's picture controls (IAMVideoProcAmp) from its moniker. A device, or a
/// system, without them gives null, and the picture controls are simply not offered.
/// </summary>
internal static class ProcAmp
{
    /// <summary>IBaseFilter: the device is bound as its capture filter, which carries the controls.</summary>
    private static readonly Guid BaseFilter = new("56A86895-0AD4-11CE-B03A-0020AF0BA770");

    public static IAMVideoProcAmp? Open(string moniker)
    {
        try
        {
            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out var context));
            Marshal.ThrowExceptionForHR(MkParseDisplayName(context, moniker, out _, out var parsed));
            var iid = BaseFilter;
            parsed.BindToObject(context, null, ref iid, out var filter);
            Marshal.ReleaseComObject(parsed);
            Marshal.ReleaseComObject(context);
            if (filter is IAMVideoProcAmp procAmp)
            {
                return procAmp;
            }

            Marshal.ReleaseComObject(filter);
            return null;
        }
        catch (Exception)
        {
            // No COM, no such device, or a device without picture controls.
            return null;
        }
    }

    public static void Release(IAMVideoProcAmp? procAmp)
    {
        if (procAmp is not null && Marshal.IsComObject(procAmp))
        {
            Marshal.ReleaseComObject(procAmp);
        }
    }

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int MkParseDisplayName(IBindCtx context, string displayName, out int eaten, out IMoniker moniker);
}
