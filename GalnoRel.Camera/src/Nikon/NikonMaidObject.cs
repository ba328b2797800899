/*
 * Wraps one object in Nikon's MAID object tree, from open through capability queries to close.
 * Each instance owns an unmanaged NkMAIDObject record that the native side fills in on Open and
 * that every later call passes as its target. The capability table from RefreshCaps gates the
 * typed getters and setters, and it is refreshed again whenever the body raises a CapChange event.
 * Callers open a parent before its children, because Open passes the parent's record in. The
 * record stays valid until Close.
 */
using System.Runtime.InteropServices;

namespace GalnoRel.Camera.Nikon;

internal sealed unsafe partial class NikonMaidObject
{
    /// <summary>
    /// Shared by all instances and increased on each construction, so each record's refClient
    /// differs, starting at 100.
    /// </summary>
    private static uint _nextClientRef = 100;

    private readonly NikonModule _module;
    private readonly NikonMaidObject? _parent;
    /// <summary>
    /// Unmanaged memory, so the address handed to native code does not move. Null once Close has
    /// succeeded.
    /// </summary>
    private NikonMaidNative.NkMAIDObject* _object;
    /// <summary>
    /// These delegates are kept in fields for the object's lifetime. Native code holds only the
    /// function pointers made from them, and without these references the garbage collector could
    /// reclaim the delegates while those pointers are still in use.
    /// </summary>
    private readonly NikonMaidNative.MAIDCompletionProc _completion;
    private readonly NikonMaidNative.MAIDEventProc _eventProc;
    private readonly NikonMaidNative.MAIDDataProc _dataProc;
    private readonly NikonMaidNative.MAIDProgressProc _progressProc;
    private readonly NikonMaidNative.MAIDUIRequestProc _uiRequestProc;
    /// <summary>
    /// Keyed by capability ID. It stays empty until RefreshCaps runs, so Supports returns false for
    /// everything before Open.
    /// </summary>
    private Dictionary<uint, NikonMaidNative.NkMAIDCapInfo> _caps = [];

    public uint Id { get; }
    public uint Type { get; }
    /// <summary>
    /// Raised from OnEvent with the raw event code and its data argument, after any capability
    /// refresh.
    /// </summary>
    public event Action<uint, nint>? Event;
    public event Action<NikonMaidNative.NkMAIDFileInfo, nint>? FileData;

    public NikonMaidObject(NikonModule module, NikonMaidObject? parent, uint id, uint type)
    {
        _module = module;
        _parent = parent;
        Id = id;
        Type = type;
        _object = (NikonMaidNative.NkMAIDObject*)Marshal.AllocHGlobal(sizeof(NikonMaidNative.NkMAIDObject));
        *_object = new NikonMaidNative.NkMAIDObject { refClient = new nint(_nextClientRef++) };
        _completion = OnComplete;
        _eventProc = OnEvent;
        _dataProc = OnData;
        // The progress and UI-request callbacks do nothing; every UI request is answered with
        // NoError.
        _progressProc = static (_, _, _, _, _) => { };
        _uiRequestProc = static (_, _) => NikonMaidNative.kNkMAIDResult_NoError;
    }

    public void Open()
    {
        // A root object is opened with no parent (0); a child is opened from its parent's record.
        var parent = _parent is null
            ? 0
            : (nint)_parent.Record;
        Call(parent, NikonMaidNative.kNkMAIDCommand_Open, Id, NikonMaidNative.kNkMAIDDataType_ObjectPtr, (nint)Record);
        // Capabilities must be read first: Install checks Supports, and with an empty table it
        // would install no callbacks at all.
        RefreshCaps();
        InstallCallbacks();
    }

    public void Close()
    {
        if (_object == null)
        {
            return;
        }

        try
        {
            CallSelf(NikonMaidNative.kNkMAIDCommand_Close, 0, NikonMaidNative.kNkMAIDDataType_Null, 0);
        }
        catch (Exception)
        {
            // The parent may already have closed this child during source/camera shutdown.
            return;
        }
        // The field is cleared before the memory is freed, so Record throws from then on and a
        // second Close returns early.
        var pointer = _object;
        _object = null;
        Marshal.FreeHGlobal((nint)pointer);
    }

    private NikonMaidNative.NkMAIDObject* Record => _object != null ? _object : throw new InvalidOperationException("This Nikon object has been closed.");

    public void Async()
    {
        // The only call here that turns pumping off.
        CallSelf(NikonMaidNative.kNkMAIDCommand_Async, 0, NikonMaidNative.kNkMAIDDataType_Null, 0, pump: false);
    }

    public void EnumChildren()
    {
        CallSelf(13u, 0, NikonMaidNative.kNkMAIDDataType_Null, 0);
    }

    public bool Supports(uint capability) => _caps.ContainsKey(capability);

    /// <summary>
    /// Operation is a bitmask tested against the advertised ulOperations.
    /// </summary>
    public bool Supports(uint capability, uint operation) =>
        _caps.TryGetValue(capability, out var info) && (info.ulOperations & operation) != 0;

    public void RefreshCaps()
    {
        var result = new Dictionary<uint, NikonMaidNative.NkMAIDCapInfo>();
        // The first call writes the capability count; the second fills an array of that size.
        for (var pass = 0; pass < 4; pass++)
        {
            uint count = 0;
            CallSelf(3u, 0, NikonMaidNative.kNkMAIDDataType_UnsignedPtr, (nint)(&count));
            var capabilities = new NikonMaidNative.NkMAIDCapInfo[count];
            int status;
            fixed (NikonMaidNative.NkMAIDCapInfo* capabilitiesPointer = capabilities)
            {
                status = CallSelf(4u, count, NikonMaidNative.kNkMAIDDataType_CapInfoPtr, (nint)capabilitiesPointer, throwOnError: false);
            }

            // BufferSize means the count changed between the two calls, so it is queried again. If
            // all four passes hit it, _caps becomes empty.
            if (status == NikonMaidNative.kNkMAIDResult_BufferSize)
            {
                continue;
            }

            foreach (var capability in capabilities)
            {
                result[capability.ulID] = capability;
            }

            break;
        }

        // The table is swapped in whole, so readers never see a half-filled dictionary.
        _caps = result;
    }

    private void InstallCallbacks()
    {
        Install(NikonMaidNative.kNkMAIDCapability_EventProc, Marshal.GetFunctionPointerForDelegate(_eventProc));
        Install(NikonMaidNative.kNkMAIDCapability_DataProc, Marshal.GetFunctionPointerForDelegate(_dataProc));
        Install(NikonMaidNative.kNkMAIDCapability_ProgressProc, Marshal.GetFunctionPointerForDelegate(_progressProc));
        Install(NikonMaidNative.kNkMAIDCapability_UIRequestProc, Marshal.GetFunctionPointerForDelegate(_uiRequestProc));
    }

    private void Install(uint capability, nint proc)
    {
        // Callbacks the body does not advertise as settable are skipped. A failed CapSet is also
        // ignored, so Open still succeeds.
        if (!Supports(capability, 4u))
        {
            return;
        }

        // refProc carries this object's client reference back with every callback.
        var callback = new NikonMaidNative.NkMAIDCallback
        {
            pProc = proc,
            refProc = Record->refClient
        };
        CallSelf(NikonMaidNative.kNkMAIDCommand_CapSet, capability, NikonMaidNative.kNkMAIDDataType_CallbackPtr, (nint)(&callback), throwOnError: false);
    }

    public uint? TryGetUnsigned(uint capability)
    {
        if (!Supports(capability, NikonMaidNative.kNkMAIDCapOperation_Get))
        {
            return null;
        }

        uint value = 0;
        var status = CallSelf(NikonMaidNative.kNkMAIDCommand_CapGet, capability, NikonMaidNative.kNkMAIDDataType_UnsignedPtr, (nint)(&value), throwOnError: false);
        // Only negative statuses count as failure; zero and positive results return the value.
        return status < 0 ? null : value;
    }

    /// <summary>
    /// The value goes in the data argument itself rather than behind a pointer. With the unchecked
    /// cast, 0xFFFFFFFF becomes int -1 and is sign-extended to nint -1.
    /// </summary>
    public int TrySetUnsigned(uint capability, uint value) =>
        CallSelf(NikonMaidNative.kNkMAIDCommand_CapSet, capability, 3u, unchecked((nint)(int)value), throwOnError: false);

    public string? TryGetString(uint capability)
    {
        if (!Supports(capability, NikonMaidNative.kNkMAIDCapOperation_Get))
        {
            return null;
        }

        NikonMaidNative.NkMAIDString value = default;
        var status = CallSelf(NikonMaidNative.kNkMAIDCommand_CapGet, capability, NikonMaidNative.kNkMAIDDataType_StringPtr, (nint)(&value), throwOnError: false);
        return status < 0 ? null : value.Value;
    }

    public void Start(uint capability)
    {
        CallSelf(NikonMaidNative.kNkMAIDCommand_CapStart, capability, NikonMaidNative.kNkMAIDDataType_Null, 0);
    }

    public int TryStart(uint capability) =>
        CallSelf(NikonMaidNative.kNkMAIDCommand_CapStart, capability, NikonMaidNative.kNkMAIDDataType_Null, 0, throwOnError: false);

    public (NikonMaidNative.NkMAIDEnum info, byte[] data)? TryGetEnum(uint capability)
    {
        if (!Supports(capability, NikonMaidNative.kNkMAIDCapOperation_Get))
        {
            return null;
        }

        // The first CapGet reports DataSize. The array is then allocated and pinned, and
        // CapGetArray fills it.
        for (var retry = 0; retry < 4; retry++)
        {
            NikonMaidNative.NkMAIDEnum info = default;
            if (CallSelf(NikonMaidNative.kNkMAIDCommand_CapGet, capability, NikonMaidNative.kNkMAIDDataType_EnumPtr, (nint)(&info), throwOnError: false) < 0)
            {
                return null;
            }

            // A negative DataSize is clamped to 0, and the descriptor is returned with an empty
            // array.
            var data = new byte[Math.Max(0, info.DataSize)];
            if (data.Length == 0)
            {
                return (info, data);
            }

            fixed (byte* dataPointer = data)
            {
                info.pData = (nint)dataPointer;
                var status = CallSelf(NikonMaidNative.kNkMAIDCommand_CapGetArray, capability, NikonMaidNative.kNkMAIDDataType_EnumPtr, (nint)(&info), throwOnError: false);
                // The size changed since the first read, so the whole sequence runs again with a
                // fresh descriptor.
                if (status == NikonMaidNative.kNkMAIDResult_BufferSize)
                {
                    continue;
                }

                if (status < 0)
                {
                    return null;
                }
            }

            return (info, data);
        }

        // Reached only after four straight BufferSize results.
        return null;
    }

    public int TrySetEnumIndex(uint capability, uint index)
    {
        var current = TryGetEnum(capability);
        if (current is null)
        {
            return NikonMaidNative.kNkMAIDResult_NotSupported;
        }

        var info = current.Value.info;
        info.ulValue = index;
        // The pData from TryGetEnum pointed into an array that was pinned only inside its fixed
        // block, so it is cleared. The remaining descriptor fields are sent back unchanged, with
        // only ulValue replaced.
        info.pData = 0;
        return CallSelf(NikonMaidNative.kNkMAIDCommand_CapSet, capability, NikonMaidNative.kNkMAIDDataType_EnumPtr, (nint)(&info), throwOnError: false);
    }

    public byte[]? TryGetArray(uint capability)
    {
        // Unlike TryGetEnum, this requires the GetArray operation bit rather than Get.
        if (!Supports(capability, NikonMaidNative.kNkMAIDCapOperation_GetArray))
        {
            return null;
        }

        for (var retry = 0; retry < 4; retry++)
        {
            NikonMaidNative.NkMAIDArray info = default;
            if (CallSelf(NikonMaidNative.kNkMAIDCommand_CapGet, capability, NikonMaidNative.kNkMAIDDataType_ArrayPtr, (nint)(&info), throwOnError: false) < 0)
            {
                return null;
            }

            var data = new byte[Math.Max(0, info.DataSize)];
            if (data.Length == 0)
            {
                return data;
            }

            fixed (byte* dataPointer = data)
            {
                info.pData = (nint)dataPointer;
                var status = CallSelf(NikonMaidNative.kNkMAIDCommand_CapGetArray, capability, NikonMaidNative.kNkMAIDDataType_ArrayPtr, (nint)(&info), throwOnError: false);
                if (status == NikonMaidNative.kNkMAIDResult_BufferSize)
                {
                    continue;
                }

                if (status < 0)
                {
                    return null;
                }
            }

            return data;
        }

        return null;
    }

    public IReadOnlyList<uint> ChildIds()
    {
        var enumValue = TryGetEnum(NikonMaidNative.kNkMAIDCapability_Children);
        if (enumValue is null)
        {
            return [];
        }

        var (info, data) = enumValue.Value;
        // A stride of 0 becomes 1. Strides of 1 and 2 read bytes and ushorts; anything else is
        // read as uint.
        var stride = Math.Max(1, (int)info.wPhysicalBytes);
        var results = new List<uint>();
        // A trailing partial element is dropped: 10 bytes at stride 4 give two IDs.
        for (var offset = 0; offset + stride <= data.Length; offset += stride)
        {
            var value = stride switch
            {
                1 => data[offset],
                2 => BitConverter.ToUInt16(data, offset),
                _ => BitConverter.ToUInt32(data, offset)
            };
            results.Add(value);
        }

        return results;
    }

    /// <summary>
    /// Every self-call targets this object's record, so it throws once the object is closed.
    /// </summary>
    private int CallSelf(uint command, uint param, uint dataType, nint data, bool throwOnError = true, bool pump = true) => Call((nint)Record, command, param, dataType, data, throwOnError, pump);

    private void OnComplete(nint pObject, uint command, uint param, uint dataType, nint data, nint refComplete, int result)
    {
        // A zero reference means no Context was supplied, so nothing is recorded.
        if (refComplete == 0)
        {
            return;
        }

        var context = (Context*)refComplete;
        // Result is stored before Complete is set, so anything that sees Complete as 1 also reads
        // the final result.
        context->Result = result;
        context->Complete = 1;
    }

    private void OnEvent(nint refClient, uint ulEvent, nint data)
    {
        // The capability table is refreshed before subscribers run, so their Supports checks
        // reflect the change.
        if (ulEvent == NikonMaidNative.kNkMAIDEvent_CapChange)
        {
            try
            {
                RefreshCaps();
            }
            catch (Exception)
            {
                // Dispatch must still reach subscribers, especially shutdown.
            }
        }
        Event?.Invoke(ulEvent, data);
    }

    /// <summary>
    /// Its address travels as the completion reference, and OnComplete writes into it through that
    /// pointer.
    /// </summary>
    private struct Context
    {
        public int Complete;
        public int Result;
    }
}
