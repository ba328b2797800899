using System.Runtime.InteropServices;

namespace GalnoRel.Camera.Sony;

/// <summary>Raw P/Invoke surface of vbsony.dll (native/sony-shim/src/vbsony.h).
/// The only place where string marshalling appears.</summary>
internal static class SonyShimNative
{
    /// <summary>The shim's file name as loaded (case-insensitive on windows).</summary>
    public const string Library = "vbsony.dll";

    /// <summary>Must equal the shim's VBSONY_ABI_VERSION exactly. Any value
    /// below 2 is older and lacks the device-control exports.</summary>
    public const int ExpectedAbi = 2;

    /// <summary>
    /// Event kinds arrive as the kind argument of EventHandler.
    /// </summary>
    public const int EventConnected = 1;
    public const int EventDisconnected = 2;
    public const int EventPropertyChanged = 3;
    public const int EventWarning = 4;
    public const int EventError = 5;
    public const int EventDownloadComplete = 6;

    // vbsony_prop_code selectors.
    public const int PropFNumber = 1;
    public const int PropShutterSpeed = 2;
    public const int PropIso = 3;
    public const int PropWhiteBalance = 4;
    public const int PropExposureComp = 5;
    public const int PropExposureProgram = 6;
    public const int PropFocusMode = 7;
    public const int PropStoreDestination = 8;
    public const int PropLiveViewQuality = 9;
    public const int PropLiveViewStatus = 10;
    public const int PropBatteryLevel = 11;

    // vbsony_camera_text selectors.
    public const int CameraModel = 0;
    public const int CameraName = 1;
    public const int CameraConnectionType = 2;
    public const int CameraId = 3;

    // vbsony_release_shutter focus results.
    public const int FocusNotRequested = 0;
    public const int FocusAchieved = 1;
    public const int FocusTimedOut = 2;
    public const int FocusUnavailable = 3;

    // vbsony_prepare_for_booth `outApplied` bits.
    public const uint PreparedStoreDestination = 1u << 0;
    public const uint PreparedPriorityKey = 1u << 1;
    public const uint PreparedJpegOnly = 1u << 2;
    public const uint PreparedLiveViewQuality = 1u << 3;

    /// <summary>
    /// The native side calls back through this signature; whoever passes a delegate to
    /// vbsony_callback_create must keep it referenced while attached, or the collector may free the
    /// thunk the shim still calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EventHandler(nint user, int kind, uint code, nint text);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_abi_version();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_init();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_release();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint vbsony_sdk_version();

    /// <summary>
    /// timeoutSec is a byte, so the discovery wait can be at most 255 seconds.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_enum(out nint outEnum, byte timeoutSec);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint vbsony_enum_count(nint e);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint vbsony_enum_camera(nint e, uint index);

    /// <summary>
    /// Unicode marshalling makes buf UTF-16, so capacity counts chars, not bytes.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_camera_text(nint cam, int which,
        [Out] char[] buf, uint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void vbsony_enum_release(nint e);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint vbsony_callback_create(EventHandler fn, nint user);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void vbsony_callback_detach(nint cb);

    /// <summary>Destroy after detach only. A callback still attached at
    /// destroy time permanently leaks its remote-data slot in the SDK.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void vbsony_callback_destroy(nint cb);

    /// <summary>
    /// outHandle is the session every later call takes; 0 is treated elsewhere as no session.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_connect(nint cam, nint cb, out long outHandle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_wait_connected(nint cb, uint timeoutMs);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_disconnect(long h);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_disconnect_and_wait(long h, nint cb, uint timeoutMs);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_release_device(long h);

    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_set_save_info(long h, string? dir, string? prefix, int startNo);

    /// <summary>Writes the booth policy onto the very session the shutter will
    /// use: store→PC, priority→PC, JPEG-only as chosen by
    /// <paramref name="jpegOnlyToPc"/>, and (when
    /// <paramref name="liveViewHighQuality"/> >= 0) live-view quality.
    /// -1 leaves quality untouched and spends no round-trip on it; 0/1 force
    /// standard/high. Best-effort per property: inspect
    /// <paramref name="outApplied"/> for the properties that were applied.
    /// Apply BEFORE the shutter verb, or the priority key changes after the
    /// capture is already in flight.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_prepare_for_booth(long h, int liveViewHighQuality,
        int jpegOnlyToPc, out uint outApplied);

    /// <param name="cb">Must be attached or NULL. A detached live callback
    /// makes the SDK refuse RemoteRelease under password 0 and the
    /// composition hangs — it is refused locally.</param>
    /// <param name="autofocusFirst"><c>-1</c> policy default, <c>0</c> off,
    /// <c>1</c> on.</param>
    /// <param name="focusTimeoutMs">AF wait; <c>0</c> = the shim's default.</param>
    /// <param name="outFocusResult">One of the <c>Focus*</c> constants.</param>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_release_shutter(long h, nint cb, int autofocusFirst,
        uint focusTimeoutMs, out int outFocusResult);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_liveview_buffer_size(long h, out uint outSize);

    /// <summary>
    /// capacity should come from vbsony_liveview_buffer_size; outLen is the part of buf actually
    /// filled.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_liveview_fetch(long h, byte[] buf, uint capacity,
        out uint outLen);

    /// <summary>SDK property code for a <c>Prop*</c> selector; 0 = unknown.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint vbsony_prop_code(int which);

    /// <summary>
    /// Passing values as null with capacity 0 asks only for current value and count; Discover
    /// relies on this to size the array.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_prop_read(long h, uint code,
        out ulong current, out uint valueType, out int writable,
        [Out] ulong[]? values, uint capacity, out uint count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_prop_write(long h, uint code, ulong value);

    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vbsony_error_text(int err, [Out] char[] buf, uint capacity);

    public static string Describe(int error)
    {
        // 128 chars bounds the message; a longer one arrives cut short at the buffer's end.
        var buf = new char[128];
        try
        {
            // The return code is ignored here; a failed lookup leaves the zeroed buffer, which
            // yields an empty string.
            vbsony_error_text(error, buf, (uint)buf.Length);
            // The shim writes a NUL-terminated string into a fixed buffer, so everything from the
            // first NUL on is discarded.
            var s = new string(buf);
            int nul = s.IndexOf('\0');
            return nul >= 0 ? s[..nul] : s;
        }
        catch (Exception)
        {
            // A first-call entry point can run before the shim DLL resolves.
            return $"Sony SDK error 0x{error:X}";
        }
    }

    public static string CameraText(nint camera, int which)
    {
        // A non-zero return means no text for that selector, answered as an empty string rather
        // than an error.
        var buf = new char[256];
        if (vbsony_camera_text(camera, which, buf, (uint)buf.Length) != 0)
            return "";
        var s = new string(buf);
        int nul = s.IndexOf('\0');
        // No NUL means the text filled all 256 chars and is kept whole.
        return nul < 0 ? s : s[..nul];
    }
}
