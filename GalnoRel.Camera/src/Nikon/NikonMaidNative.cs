/*
 * Collects the Nikon MAID constants, structures and delegate types that the camera code passes to
 * and from a module's single exported entry point. The numeric constants fill the command,
 * data-type, parameter and value arguments of that call. The Pack = 2 structs mirror the native
 * records that the module reads and writes through pointers. The cdecl delegates type the entry
 * point after GetProcAddress resolves it, and they type the callbacks the module calls back into.
 * Describe turns a result code into text an operator can read.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalnoRel.Camera.Nikon;

/// <summary>
/// The subset of the Nikon MAID interface (NkMAIDType.h) this application uses. These are native names and surface the SDK chose, kept under its own
/// convention rather than renamed.
/// </summary>
internal static class NikonMaidNative
{
    /// <summary>Entry point exported by every MAID module's DLL - resolved from the module, never called directly through a fixed DLL.</summary>
    public const string EntryPointName = "MAIDEntryPoint";

    /// <summary>Commands, passed as the ulCommand of a call.</summary>
    public const uint kNkMAIDCommand_Async = 0x0000;
    /// <summary>
    /// Commands 0x000A and 0x000B are not declared, so Abort and EnumChildren come after a gap in
    /// the numbering.
    /// </summary>
    public const uint kNkMAIDCommand_Open = 0x0001;
    public const uint kNkMAIDCommand_Close = 0x0002;
    public const uint kNkMAIDCommand_GetCapCount = 0x0003;
    public const uint kNkMAIDCommand_GetCapInfo = 0x0004;
    public const uint kNkMAIDCommand_CapStart = 0x0005;
    public const uint kNkMAIDCommand_CapSet = 0x0006;
    public const uint kNkMAIDCommand_CapGet = 0x0007;
    public const uint kNkMAIDCommand_CapGetDefault = 0x0008;
    public const uint kNkMAIDCommand_CapGetArray = 0x0009;
    public const uint kNkMAIDCommand_Abort = 0x000C;
    public const uint kNkMAIDCommand_EnumChildren = 0x000D;

    /// <summary>Data types, passed as the ulDataType of a call.</summary>
    public const uint kNkMAIDDataType_Null = 0x0000;
    /// <summary>
    /// The pointer-typed entries tell the module that the data argument is an address of the
    /// matching struct (for example an NkMAIDEnum, NkMAIDString or NkMAIDCallback), not a value
    /// passed directly.
    /// </summary>
    public const uint kNkMAIDDataType_Boolean = 0x0001;
    public const uint kNkMAIDDataType_Integer = 0x0002;
    public const uint kNkMAIDDataType_Unsigned = 0x0003;
    public const uint kNkMAIDDataType_UnsignedPtr = 0x0006;
    public const uint kNkMAIDDataType_StringPtr = 0x000B;
    public const uint kNkMAIDDataType_CallbackPtr = 0x000D;
    public const uint kNkMAIDDataType_ArrayPtr = 0x000F;
    public const uint kNkMAIDDataType_EnumPtr = 0x0010;
    public const uint kNkMAIDDataType_ObjectPtr = 0x0011;
    public const uint kNkMAIDDataType_CapInfoPtr = 0x0012;

    /// <summary>Object types, passed as the ulType of an <see cref="NkMAIDObject"/>.</summary>
    public const uint kNkMAIDObjectType_Module = 0x0001;
    public const uint kNkMAIDObjectType_Source = 0x0002;
    public const uint kNkMAIDObjectType_Item = 0x0003;
    public const uint kNkMAIDObjectType_DataObj = 0x0004;

    /// <summary>Results. Negative is an error.</summary>
    public const int kNkMAIDResult_NoError = 0;
    public const int kNkMAIDResult_Pending = 1;
    public const int kNkMAIDResult_OrphanedChildren = 2;
    /// <summary>
    /// Describe has no case for UnexpectedError, Pending or OrphanedChildren, so those get its
    /// generic numbered text.
    /// </summary>
    public const int kNkMAIDResult_NotSupported = -127;
    public const int kNkMAIDResult_ValueOutOfBounds = -125;
    public const int kNkMAIDResult_BufferSize = -124;
    public const int kNkMAIDResult_Aborted = -123;
    public const int kNkMAIDResult_NoMedia = -122;
    public const int kNkMAIDResult_UnexpectedError = -117;
    public const int kNkMAIDResult_HardwareError = -116;

    /// <summary>Camera-side results.</summary>
    public const int kNkMAIDResult_CameraNotFound = 0x0086;
    public const int kNkMAIDResult_OutOfFocus = 0x0089;
    public const int kNkMAIDResult_BusReset = 0x0090;
    public const int kNkMAIDResult_BatteryExhausted = 0x0093;
    public const int kNkMAIDResult_CaptureFailure = 0x0094;
    public const int kNkMAIDResult_CaptureDisable = 0x0097;
    public const int kNkMAIDResult_DeviceBusy = 0x0098;
    public const int kNkMAIDResult_NotLiveView = 0x009F;

    /// <summary>The events reported through the event procedure.</summary>
    public const uint kNkMAIDEvent_AddChild = 0x0000;
    public const uint kNkMAIDEvent_RemoveChild = 0x0001;
    public const uint kNkMAIDEvent_WarmingUp = 0x0002;
    public const uint kNkMAIDEvent_WarmedUp = 0x0003;
    public const uint kNkMAIDEvent_CapChange = 0x0004;
    public const uint kNkMAIDEvent_OrphanedChildren = 0x0005;
    public const uint kNkMAIDEvent_CapChangeValueOnly = 0x0006;
    /// <summary>
    /// The last three events sit in the 0x0100 range, apart from the low-numbered events above.
    /// </summary>
    public const uint kNkMAIDEvent_CaptureComplete = 0x0108;
    public const uint kNkMAIDEvent_AddChildInCard = 0x0109;
    public const uint kNkMAIDEvent_CapChangeOperationOnly = 0x010B;

    /// <summary>Module capabilities - the settings a module object itself carries.</summary>
    public const uint kNkMAIDCapability_AsyncRate = 0x0001;
    public const uint kNkMAIDCapability_ProgressProc = 0x0002;
    public const uint kNkMAIDCapability_EventProc = 0x0003;
    public const uint kNkMAIDCapability_DataProc = 0x0004;
    public const uint kNkMAIDCapability_UIRequestProc = 0x0005;
    public const uint kNkMAIDCapability_IsAlive = 0x0006;
    public const uint kNkMAIDCapability_Children = 0x0007;
    public const uint kNkMAIDCapability_Name = 0x0009;
    public const uint kNkMAIDCapability_Capture = 0x0011;
    public const uint kNkMAIDCapability_Acquire = 0x0014;
    public const uint kNkMAIDCapability_ModuleType_Dslr = 0x0036;
    public const uint kNkMAIDCapability_ModuleType_ZSeries = 0x0035;

    /// <summary>Capabilities in the vendor range, which carry the camera's own settings rather than the module's.</summary>
    public const uint kNkMAIDCapability_ModuleMode = 0x8101;
    public const uint kNkMAIDCapability_CompressionLevel = 0x8110;
    public const uint kNkMAIDCapability_ExposureMode = 0x8111;
    public const uint kNkMAIDCapability_ShutterSpeed = 0x8112;
    public const uint kNkMAIDCapability_Aperture = 0x8113;
    public const uint kNkMAIDCapability_ExposureComp = 0x8115;
    public const uint kNkMAIDCapability_Sensitivity = 0x8117;
    public const uint kNkMAIDCapability_WBMode = 0x8118;
    public const uint kNkMAIDCapability_CameraType = 0x81D7;
    public const uint kNkMAIDCapability_LiveViewStatus = 0x823E;
    public const uint kNkMAIDCapability_GetLiveViewImage = 0x8247;
    public const uint kNkMAIDCapability_LiveViewProhibit = 0x825E;
    public const uint kNkMAIDCapability_SaveMedia = 0x8305;
    public const uint kNkMAIDCapability_LiveViewSelector = 0x8334;
    public const uint kNkMAIDCapability_LiveViewImageSize = 0x8353;
    public const uint kNkMAIDCapability_CaptureAsync = 0x84D8;
    public const uint kNkMAIDCapability_LiveViewImageStatus = 0x8517;

    /// <summary>The values they are set to.</summary>
    public const uint kNkMAIDModuleMode_Controller = 0x0001;
    /// <summary>
    /// The values are grouped by the capability they are set on: ModuleMode, SaveMedia,
    /// LiveViewStatus and LiveViewImageSize.
    /// </summary>
    public const uint kNkMAIDSaveMedia_Card = 0x0000;
    public const uint kNkMAIDSaveMedia_SDRAM = 0x0001;
    public const uint kNkMAIDSaveMedia_Card_SDRAM = 0x0002;
    public const uint kNkMAIDLiveViewStatus_OFF = 0x0000;
    public const uint kNkMAIDLiveViewStatus_ON = 0x0001;
    public const uint kNkMAIDLiveViewStatus_ON_Menu = 0x0002;
    public const uint kNkMAIDLiveViewStatus_ON_RemoteLV = 0x0003;
    public const uint kNkMAIDLiveViewStatus_ON_CameraLV = 0x0004;
    public const uint kNkMAIDLiveViewImageSize_QVGA = 0x0001;
    public const uint kNkMAIDLiveViewImageSize_VGA = 0x0002;
    public const uint kNkMAIDLiveViewImageSize_XGA = 0x0003;

    /// <summary>What a data object holds.</summary>
    public const uint kNkMAIDDataObjType_Image = 0x0001;
    public const uint kNkMAIDDataObjType_Sound = 0x0002;
    public const uint kNkMAIDDataObjType_Video = 0x0004;
    public const uint kNkMAIDDataObjType_Thumbnail = 0x0008;
    public const uint kNkMAIDDataObjType_File = 0x0010;

    /// <summary>The operations a capability supports, from its NkMAIDCapInfo.</summary>
    public const uint kNkMAIDCapOperation_Start = 0x0001;
    public const uint kNkMAIDCapOperation_Get = 0x0002;
    public const uint kNkMAIDCapOperation_Set = 0x0004;
    public const uint kNkMAIDCapOperation_GetArray = 0x0008;

    /// <summary>The array types a capability can return.</summary>
    public const uint kNkMAIDArrayType_Unsigned = 0x02;
    public const uint kNkMAIDArrayType_PackedString = 0x07;
    public const uint kNkMAIDArrayType_String = 0x08;

    /// <summary>
    /// SetLastError = true keeps the Win32 error, so Marshal.GetLastWin32Error can read it after a
    /// zero handle comes back; the Unicode charset matches the W export.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryW")]
    public static extern nint LoadLibraryW(string path);

    /// <summary>
    /// kernel32 exports GetProcAddress only with narrow-string names, so the Ansi charset is needed
    /// to marshal the name. NikonModule treats a zero result as a DLL without the entry point.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "GetProcAddress")]
    public static extern nint GetProcAddress(nint module, string name);

    /// <summary>
    /// The Boolean result reports success, and NikonModule's shutdown ignores it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FreeLibrary")]
    public static extern bool FreeLibrary(nint module);

    /// <summary>A readable description of a result code, for messages shown to the operator.</summary>
    public static string Describe(int result)
    {
        // Constant patterns match by exact value, and any code not listed falls through to the
        // generic text; for example -117 gives "Nikon SDK result -117".
        return result switch
        {
            kNkMAIDResult_NoError => "no error",
            kNkMAIDResult_NotSupported => "the camera does not support that",
            kNkMAIDResult_ValueOutOfBounds => "the value is out of the camera's range",
            kNkMAIDResult_BufferSize => "buffer too small",
            kNkMAIDResult_Aborted => "the operation was aborted",
            kNkMAIDResult_NoMedia => "no memory card, and the camera will not shoot without one in this mode",
            kNkMAIDResult_HardwareError => "the camera reported a hardware error",
            kNkMAIDResult_CameraNotFound => "the camera was not found - check the USB cable and that it is switched on",
            kNkMAIDResult_OutOfFocus => "the camera could not focus and refused to shoot",
            kNkMAIDResult_BusReset => "the USB connection was reset",
            kNkMAIDResult_BatteryExhausted => "the camera's battery is exhausted",
            kNkMAIDResult_CaptureFailure => "the capture failed",
            kNkMAIDResult_CaptureDisable => "the camera is in a mode that does not allow remote capture",
            kNkMAIDResult_DeviceBusy => "the camera is busy",
            kNkMAIDResult_NotLiveView => "live view is not running",
            _ => $"Nikon SDK result {result}"
        };
    }

    /// <summary>
    /// A capability's description. <c>szDescription</c> is 256 bytes, and <c>ulOperations</c> is a mask of the capability operations.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public unsafe struct NkMAIDCapInfo
    {
        /// <summary>
        /// With Pack = 2 the four uints take offsets 0 to 15 and the description starts at offset
        /// 16, so the struct is 272 bytes.
        /// </summary>
        public uint ulID;
        public uint ulType;
        public uint ulVisibility;
        public uint ulOperations;
        /// <summary>
        /// A fixed buffer keeps the 256 bytes inline in the struct, which needs the unsafe
        /// modifier; nothing here decodes them.
        /// </summary>
        public fixed byte szDescription[256];

        public bool CanGet
        {
            get
            {
                // For example, ulOperations 0x0006 (Get plus Set) makes CanGet and CanSet true and
                // CanStart and CanGetArray false.
                return (ulOperations & kNkMAIDCapOperation_Get) != 0;
            }
        }

        public bool CanSet
        {
            get
            {
                return (ulOperations & kNkMAIDCapOperation_Set) != 0;
            }
        }

        public bool CanStart
        {
            get
            {
                return (ulOperations & kNkMAIDCapOperation_Start) != 0;
            }
        }

        public bool CanGetArray
        {
            get
            {
                return (ulOperations & kNkMAIDCapOperation_GetArray) != 0;
            }
        }
    }

    /// <summary>
    /// The enum holds its own count in <c>ulElements</c>; the buffer's size is the element count times the physical element width in <c>wPhysicalBytes</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDEnum
    {
        /// <summary>
        /// Pack = 2 puts wPhysicalBytes at offset 16 and pData straight after it at offset 18, with
        /// no padding up to pointer alignment. That makes the struct 26 bytes on a 64-bit process,
        /// and the native layout has to match.
        /// </summary>
        public uint ulType;
        public uint ulElements;
        public uint ulValue;
        public uint ulDefault;
        public short wPhysicalBytes;
        public nint pData;

        public int DataSize
        {
            get
            {
                // Multiplies in int with no check. For example, 5 elements of 4 bytes give 20, the
                // number of bytes at pData to read or allocate.
                return (int)ulElements * wPhysicalBytes;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDArray
    {
        /// <summary>
        /// The five uints take offsets 0 to 19, the two ushorts 20 to 23 and pData offset 24, so on
        /// 64-bit the struct is 32 bytes under Pack = 2.
        /// </summary>
        public uint ulType;
        public uint ulElements;
        public uint ulDimSize1;
        public uint ulDimSize2;
        public uint ulDimSize3;
        public ushort wPhysicalBytes;
        public ushort wLogicalBits;
        public nint pData;

        public int DataSize
        {
            get
            {
                // Uses only the element count and physical width; the dimension sizes and
                // wLogicalBits play no part in the result.
                return (int)ulElements * wPhysicalBytes;
            }
        }
    }

    /// <summary>String values are 256 bytes, zero-terminated.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public unsafe struct NkMAIDString
    {
        /// <summary>
        /// The whole 256-byte buffer is inline, so an NkMAIDString can be passed to the module by
        /// address and filled in place.
        /// </summary>
        public fixed byte str[256];

        public string Value
        {
            get
            {
                // Pinning keeps the buffer still while it is read by pointer. The scan stops at
                // the first zero byte or after 256 bytes, so a buffer with no terminator gives all
                // 256 bytes and reading never runs past it. Bytes 'A','B',0 give e = 2 and "AB".
                // ASCII decoding turns any byte above 0x7F into '?'.
                fixed (byte* c = str)
                {
                    int e = 0;

                    for (; e < 256 && c[e] != 0; e++)
                    {
                    }

                    return Encoding.ASCII.GetString(c, e);
                }
            }
        }
    }


    /// <summary>
    /// Cdecl matches the calling convention of the MAID callbacks. A delegate handed to native code
    /// as a pointer has to stay reachable for as long as the module may call it, or the garbage
    /// collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MAIDCompletionProc(nint pObject, uint ulCommand, uint ulParam, uint ulDataType, nint data, nint refComplete, int nResult);

    /// <summary>
    /// Points at an <see cref="NkMAIDDataInfo"/> header or one of its derivatives, which extend its ulType.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MAIDDataProc(nint refClient, nint pDataInfo, nint pData);

    /// <summary>
    /// The one exported function; NkMAIDType.h names it <c>MAIDEntryPoint_t</c>.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MAIDEntryPoint(nint pObject, uint ulCommand, uint ulParam, uint ulDataType, nint data, nint pfnComplete, nint refComplete);

    /// <summary>
    /// ulEvent carries one of the kNkMAIDEvent_ values, and data depends on the event.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MAIDEventProc(nint refClient, uint ulEvent, nint data);

    /// <summary>
    /// ulDone and ulTotal report progress of the command named by ulCommand and ulParam.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MAIDProgressProc(uint ulCommand, uint ulParam, nint refComplete, uint ulDone, uint ulTotal);

    /// <summary>
    /// The result goes back to the module as a uint.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint MAIDUIRequestProc(nint refProc, nint pUIRequest);

    /// <summary>The delegate address and the reference handed back to the module, in that order.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDCallback
    {
        /// <summary>
        /// Both fields are pointer-sized, so the struct is 16 bytes on 64-bit. pProc holds a
        /// function pointer taken from one of the delegates above, and refProc is handed back to
        /// that procedure unchanged.
        /// </summary>
        public nint pProc;
        public nint refProc;
    }

    /// <summary>Every data transfer the module delivers begins with this.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDDataInfo
    {
        /// <summary>
        /// Being the first field of each derived record, this uint sits at offset 0 of them all,
        /// which lets a single pointer be read as the header before the larger type is chosen.
        /// </summary>
        public uint ulType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDFileInfo
    {
        /// <summary>
        /// baseInfo comes first so the header check works. The six uints that follow take offsets 4
        /// to 27, making the record 28 bytes; fDiskFile and fRemoveObject are uint-sized flags, not
        /// C# bools.
        /// </summary>
        public NkMAIDDataInfo baseInfo;
        public uint ulFileDataType;
        public uint ulTotalLength;
        public uint ulStart;
        public uint ulLength;
        public uint fDiskFile;
        public uint fRemoveObject;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct NkMAIDObject
    {
        /// <summary>
        /// Under Pack = 2 refClient sits at offset 8 and refModule at 16, so the struct is 24 bytes
        /// on 64-bit. NikonModule creates its root with the Module type and ID 0.
        /// </summary>
        public uint ulType;
        public uint ulID;
        public nint refClient;
        public nint refModule;
    }
}
