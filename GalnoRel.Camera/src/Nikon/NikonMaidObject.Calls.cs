using System.Runtime.InteropServices;

namespace GalnoRel.Camera.Nikon;

/// <summary>
/// The calls into the module's entry point, and the data it hands back.
/// </summary>
internal sealed unsafe partial class NikonMaidObject
{
    /// <summary>
    /// Sends one command to the module. A command the module finishes later answers Pending; the
    /// object is then pumped until its completion arrives, unless <paramref name="pump"/> is off,
    /// in which case nobody waits for it. A negative result throws unless
    /// <paramref name="throwOnError"/> is off, when it is returned as it is.
    /// </summary>
    private int Call(nint obj, uint command, uint param, uint dataType, nint data, bool throwOnError = true, bool pump = true)
    {
        var entry = _module.Entry ?? throw new InvalidOperationException("The Nikon module is not open.");
        var context = new Context();
        // Only a caller that waits hands over its context: one nobody waits for would be written
        // after this frame is gone.
        var result = entry(obj, command, param, dataType, data,
            Marshal.GetFunctionPointerForDelegate(_completion), pump ? (nint)(&context) : 0);
        if (pump)
        {
            while (result == NikonMaidNative.kNkMAIDResult_Pending && context.Complete == 0)
            {
                entry(obj, NikonMaidNative.kNkMAIDCommand_Async, 0, NikonMaidNative.kNkMAIDDataType_Null, 0, 0, 0);
                Thread.Sleep(1);
            }

            if (context.Complete != 0)
            {
                result = context.Result;
            }
        }

        if (result < 0 && throwOnError)
        {
            throw new InvalidOperationException($"The Nikon camera refused command {command}: " + NikonMaidNative.Describe(result));
        }

        return result;
    }

    /// <summary>
    /// The module's data procedure: a file arrives in chunks, each handed to <see cref="FileData"/>
    /// with its place in the whole.
    /// </summary>
    private int OnData(nint refClient, nint pDataInfo, nint pData)
    {
        try
        {
            var header = Marshal.PtrToStructure<NikonMaidNative.NkMAIDDataInfo>(pDataInfo);
            if ((header.ulType & NikonMaidNative.kNkMAIDDataObjType_File) != 0)
            {
                FileData?.Invoke(Marshal.PtrToStructure<NikonMaidNative.NkMAIDFileInfo>(pDataInfo), pData);
            }
        }
        catch (Exception)
        {
            // An exception thrown back into the module would end the process.
            return NikonMaidNative.kNkMAIDResult_UnexpectedError;
        }

        return NikonMaidNative.kNkMAIDResult_NoError;
    }
}
