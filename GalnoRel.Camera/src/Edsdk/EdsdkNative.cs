/*
 * Declares P/Invoke signatures, status codes, property and event IDs, and struct layouts for
 * calling EDSDK.dll from managed code. Every import returns a uint status that callers compare
 * with the EDS_ERR_* constants. Native objects travel as opaque IntPtr references that are handed
 * back into later calls. The imports are grouped by stage: SDK start and end, camera discovery and
 * sessions, properties, events, memory streams, downloads and live view. No state is kept here;
 * the constants and structs only give meaning and shape to values crossing the native boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace GalnoRel.Camera.Edsdk
{
    // Native bindings for EDSDK.dll (Canon).
    internal static class EdsdkNative
    {
        /// <summary>
        /// The platform resolves this DLL when the first import is actually called, so a missing
        /// EDSDK.dll surfaces as a DllNotFoundException at that call rather than when the class
        /// loads.
        /// </summary>
        private const string Library = "EDSDK.dll";

        // ----------------------------------------------------------------
        // Constants
        // ----------------------------------------------------------------

        public const uint EDS_ERR_OK                = 0x00000000;
        /// <summary>
        /// These share the uint type of every import's return value, so a result is compared
        /// directly, e.g. status == EDS_ERR_OK for success.
        /// </summary>
        public const uint EDS_ERR_OBJECT_NOTREADY   = 0xA102;
        public const uint EDS_ERR_DEVICE_BUSY       = 0x81;
        public const uint EDS_ERR_COMM_DISCONNECTED = 0xC1;
        public const uint EDS_ERR_DEVICE_NOT_FOUND  = 0x80;

        // EdsPropertyID
        public const uint kEdsPropID_ProductName     = 0x00000002;
        /// <summary>
        /// Property IDs are the inPropertyID argument of EdsGetPropertyData, EdsSetPropertyData and
        /// EdsGetPropertyDesc.
        /// </summary>
        public const uint kEdsPropID_BodyIDEx        = 0x00000015;
        public const uint kEdsPropID_SaveTo          = 0x0000000B;
        public const uint kEdsPropID_Evf_OutputDevice= 0x00000500;
        public const uint kEdsPropID_Evf_Mode        = 0x00000501;
        public const uint kEdsPropID_ISOSpeed        = 0x00000402;
        public const uint kEdsPropID_Av              = 0x00000405;
        public const uint kEdsPropID_Tv              = 0x00000406;
        public const uint kEdsPropID_WhiteBalance    = 0x00000106;
        public const uint kEdsPropID_ExposureCompensation = 0x00000407;

        // EdsSaveTo
        public const uint kEdsSaveTo_Camera = 1;
        /// <summary>
        /// Both is 3, which equals Camera | Host (1 | 2), and it is written as a single uint
        /// through the ref uint setter.
        /// </summary>
        public const uint kEdsSaveTo_Host   = 2;
        public const uint kEdsSaveTo_Both   = 3;

        // EdsEvfOutputDevice
        public const uint kEdsEvfOutputDevice_PC = 2;

        // EdsCameraCommand
        public const uint kEdsCameraCommand_TakePicture                = 0x00000000;
        public const uint kEdsCameraCommand_ExtendShutDownTimer        = 0x00000001;
        public const uint kEdsCameraCommand_PressShutterButton         = 0x00000004;
        public const uint kEdsCameraCommand_ShutterButton_Completely_NonAF = 0x00010003;
        /// <summary>
        /// ShutterButton_OFF and TakePicture are both 0, so these values only mean something
        /// through the argument they fill: TakePicture as inCommand, the ShutterButton_* values as
        /// inParam.
        /// </summary>
        public const uint kEdsCameraCommand_ShutterButton_OFF          = 0x00000000;

        // EdsObjectEvent / EdsStateEvent / EdsPropertyEvent
        public const uint kEdsObjectEvent_All              = 0x00000200;
        /// <summary>
        /// The specific codes share the high byte of their group's _All value, e.g. DirItemCreated
        /// 0x204 lies in the 0x200 object range and Shutdown 0x301 in the 0x300 state range.
        /// </summary>
        public const uint kEdsObjectEvent_DirItemCreated   = 0x00000204;
        public const uint kEdsObjectEvent_DirItemRequestTransfer = 0x00000208;
        public const uint kEdsStateEvent_All               = 0x00000300;
        public const uint kEdsStateEvent_Shutdown          = 0x00000301;
        public const uint kEdsStateEvent_WillSoonShutDown  = 0x00000303;
        public const uint kEdsPropertyEvent_All            = 0x00000100;

        // Common flags
        public const uint kEdsAccess_Read = 0x00000000;
        public const uint kEdsAccess_ReadWrite = 0x00000002;
        public const uint kEdsFileCreateDisposition_CreateAlways = 1;
        public const uint kEdsTargetImageType_Jpeg = 0x00000001;

        /// <summary>
        /// Sets the inline size of every ByValTStr field below, so each name field takes exactly
        /// 256 bytes of the native layout and longer text is cut off.
        /// </summary>
        public const int EDS_MAX_NAME = 256;

        // ----------------------------------------------------------------
        // SDK lifecycle
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsInitializeSDK")]
        public static extern uint EdsInitializeSDK();

        [DllImport(Library, EntryPoint = "EdsTerminateSDK")]
        public static extern uint EdsTerminateSDK();

        /// <summary>
        /// Takes any IntPtr reference produced by the out parameters below (camera list, camera,
        /// stream, EVF image); it is the only release call imported here.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsRelease")]
        public static extern uint EdsRelease(IntPtr inRef);

        // ----------------------------------------------------------------
        // Camera enumeration / comms
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsGetCameraList")]
        public static extern uint EdsGetCameraList(out IntPtr outCameraListRef);

        /// <summary>
        /// Works on the list from EdsGetCameraList; valid indexes for EdsGetChildAtIndex run from 0
        /// to outCount - 1, e.g. a count of 2 allows 0 and 1, and a count of 0 allows none.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetChildCount")]
        public static extern uint EdsGetChildCount(IntPtr inRef, out int outCount);

        [DllImport(Library, EntryPoint = "EdsGetChildAtIndex")]
        public static extern uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef);

        /// <summary>
        /// The marshaler copies the struct's fixed ANSI buffers into managed strings, so the
        /// returned values stay usable after the camera reference is released.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetDeviceInfo")]
        public static extern uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo);

        /// <summary>
        /// Takes a camera reference from EdsGetChildAtIndex; EdsCloseSession below takes the same
        /// reference.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsOpenSession")]
        public static extern uint EdsOpenSession(IntPtr inCameraRef);

        [DllImport(Library, EntryPoint = "EdsCloseSession")]
        public static extern uint EdsCloseSession(IntPtr inCameraRef);

        /// <summary>
        /// inParam is an int while command IDs are uint; a parameter such as 0x00010003 (65539)
        /// fits in an int unchanged.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsSendCommand")]
        public static extern uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam);

        /// <summary>
        /// EdsCapacity is passed by value, so the native side receives a copy and nothing written
        /// to it comes back.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsSetCapacity")]
        public static extern uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity);

        // ----------------------------------------------------------------
        // Property get/set
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsGetPropertyData")]
        public static extern uint EdsGetPropertyData(
            IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize,
            IntPtr outPropertyData);

        /// <summary>
        /// Same entry point as the IntPtr overload, but the marshaler supplies an ANSI buffer and
        /// copies it into the StringBuilder on return, so inPropertySize must not exceed the
        /// builder's capacity, e.g. a capacity of EDS_MAX_NAME with a size of 256.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetPropertyData", CharSet = CharSet.Ansi)]
        public static extern uint EdsGetPropertyData(
            IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize,
            System.Text.StringBuilder outPropertyData);

        /// <summary>
        /// Only 4-byte values fit this signature, so inPropertySize is sizeof(uint) = 4, e.g. when
        /// writing kEdsSaveTo_Host to kEdsPropID_SaveTo.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsSetPropertyData")]
        public static extern uint EdsSetPropertyData(
            IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize,
            ref uint inPropertyData);

        // Convenience overload for getting a uint32 property (e.g. WhiteBalance enum)
        [DllImport(Library, EntryPoint = "EdsGetPropertyData")]
        public static extern uint EdsGetPropertyDataUInt32(
            IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize,
            ref uint outPropertyData);

        /// <summary>
        /// The out struct is marshaled at its full size on every call: 3 ints plus 128 ints, 524
        /// bytes.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetPropertyDesc")]
        public static extern uint EdsGetPropertyDesc(
            IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc);

        // ----------------------------------------------------------------
        // Event handlers
        // ----------------------------------------------------------------

        public delegate uint EdsObjectEventHandler   (uint inEvent, IntPtr inRef,  IntPtr inContext);
        public delegate uint EdsPropertyEventHandler (uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);
        public delegate uint EdsStateEventHandler    (uint inEvent, uint inParameter, IntPtr inContext);

        /// <summary>
        /// The marshaler turns each handler delegate into a native function pointer that stays
        /// valid only while the delegate is alive. The caller must therefore keep a reference to
        /// it, for example in a field, for as long as the camera may call back; a collected
        /// delegate crashes on the next event.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsSetObjectEventHandler")]
        public static extern uint EdsSetObjectEventHandler(
            IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext);

        [DllImport(Library, EntryPoint = "EdsSetCameraStateEventHandler")]
        public static extern uint EdsSetCameraStateEventHandler(
            IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext);

        [DllImport(Library, EntryPoint = "EdsSetPropertyEventHandler")]
        public static extern uint EdsSetPropertyEventHandler(
            IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext);

        /// <summary>
        /// Takes no arguments and returns only a status code; event data reaches managed code
        /// through the registered handlers, not through this return value.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetEvent")]
        public static extern uint EdsGetEvent();

        // ----------------------------------------------------------------
        // Memory streams
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsCreateMemoryStream")]
        public static extern uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream);

        /// <summary>
        /// Returns the address of the stream's buffer, and EdsGetLength gives its byte count; the
        /// two together bound a Marshal.Copy into a managed array, whose int length needs the ulong
        /// cast down.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsGetPointer")]
        public static extern uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer);

        [DllImport(Library, EntryPoint = "EdsGetLength")]
        public static extern uint EdsGetLength(IntPtr inStreamRef, out ulong outLength);

        // ----------------------------------------------------------------
        // Directory item / download
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsGetDirectoryItemInfo")]
        public static extern uint EdsGetDirectoryItemInfo(
            IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo);

        /// <summary>
        /// inReadSize is a ulong like EdsDirectoryItemInfo.Size, so the item's size can be passed
        /// straight in; outStream is a stream reference such as one from EdsCreateMemoryStream.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsDownload")]
        public static extern uint EdsDownload(
            IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream);

        /// <summary>
        /// Takes the same directory item reference that was given to EdsDownload.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsDownloadComplete")]
        public static extern uint EdsDownloadComplete(IntPtr inDirItemRef);

        [DllImport(Library, EntryPoint = "EdsDownloadCancel")]
        public static extern uint EdsDownloadCancel(IntPtr inDirItemRef);

        // ----------------------------------------------------------------
        // Live-view (EVF)
        // ----------------------------------------------------------------

        [DllImport(Library, EntryPoint = "EdsCreateEvfImageRef")]
        public static extern uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef);

        /// <summary>
        /// outEvfImageRef is passed by value, not as out: it is the reference from
        /// EdsCreateEvfImageRef, so that ref and the stream beneath it must exist before this call.
        /// </summary>
        [DllImport(Library, EntryPoint = "EdsDownloadEvfImage")]
        public static extern uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr outEvfImageRef);

        // ----------------------------------------------------------------
        // Native structs
        // ----------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct EdsDeviceInfo
        {
            /// <summary>
            /// ByValTStr with CharSet.Ansi maps to a 256-byte inline char array, and the managed
            /// string ends at the first null byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
            public string szPortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
            public string szDeviceDescription;
            /// <summary>
            /// DeviceSubType and Reserved follow the two 256-byte names, at offsets 512 and 516.
            /// </summary>
            public uint   DeviceSubType;
            public uint   Reserved;
        }

        /// <summary>
        /// Three ints in sequence, 12 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct EdsDirectoryItemInfo
        {
            /// <summary>
            /// Size is a ulong at offset 0; IsFolder is an int rather than bool, so a nonzero value
            /// is the true case.
            /// </summary>
            public ulong  Size;
            public int    IsFolder;
            public uint   GroupID;
            public uint   Option;
            /// <summary>
            /// The name starts at offset 20, after Size (8 bytes) and IsFolder, GroupID and Option
            /// (4 each).
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
            public string szFileName;
            /// <summary>
            /// Format and DateTime follow the 256-byte name, at offsets 276 and 280.
            /// </summary>
            public uint   Format;
            public uint   DateTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsPropertyDesc
        {
            /// <summary>
            /// Fixes the marshaled array at 128 ints whatever NumElements holds, so indexes 0 to
            /// 127 are always in range of the managed array.
            /// </summary>
            public const int MaxElements = 128;
            public int Form;
            public int Access;
            public int NumElements;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxElements)]
            public int[] PropDesc;
        }
    }
}
