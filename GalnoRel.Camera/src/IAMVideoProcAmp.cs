/*
 * Declares a COM interface, bound by its GUID, that reads a numbered property's range or current
 * value and sets it, with flags alongside each value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalnoRel.Camera;

[ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAMVideoProcAmp
{
    /// <summary>
    /// PreserveSig returns the raw HRESULT as the int result instead of throwing, so callers must
    /// check it, here and on Set and Get.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRange(int property, out int min, out int max, out int steppingDelta, out int defaultValue, out int capsFlags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Set(int property, int value, int flags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Get(int property, out int value, out int flags);
}
