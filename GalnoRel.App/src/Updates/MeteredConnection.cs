using System.Runtime.InteropServices;

namespace GalnoRel.App.Updates;

/// <summary>
/// Whether the connection the booth is on costs by the megabyte (a phone hotspot, a capped
/// line), so an update is not downloaded over it unless the owner allowed that. Asked of
/// Windows' network list manager.
/// </summary>
public static class MeteredConnection
{
    // The connection cost flags Windows reports (NLM_CONNECTION_COST).
    private const uint Fixed = 0x2, Variable = 0x4, OverDataLimit = 0x10000, Roaming = 0x40000;

    /// <summary>
    /// True when Windows says the internet connection is metered. A question Windows can't
    /// answer reads as not metered, so a booth is never kept from its updates by the asking.
    /// </summary>
    public static bool IsMetered()
    {
        try
        {
            var manager = (INetworkCostManager)new NetworkListManager();
            try
            {
                manager.GetCost(out uint cost, IntPtr.Zero);
                return IsMetered(cost);
            }
            finally
            {
                Marshal.ReleaseComObject(manager);
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or PlatformNotSupportedException
                                      or TypeLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// The reading of a cost: a plan that charges for data, is over its limit or is roaming is
    /// metered; unrestricted and unknown are not.
    /// </summary>
    internal static bool IsMetered(uint cost) => (cost & (Fixed | Variable | OverDataLimit | Roaming)) != 0;

    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    private class NetworkListManager
    {
    }

    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint cost, IntPtr destination);
    }
}
