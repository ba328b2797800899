using System.Runtime.CompilerServices;
using GalnoRel.Core;

namespace GalnoRel.Tests.Support;

/// <summary>
/// Sessions the booth archives during the tests go to a temporary folder, not the user's
/// Pictures: the capture library is pointed there before any test runs, and the folder goes
/// when the run ends.
/// </summary>
internal static class CaptureRoot
{
    [ModuleInitializer]
    internal static void PointAtTempFolder()
    {
        string root = Directory.CreateTempSubdirectory("galnorel-captures-").FullName;
        CaptureLibrary.Root = root;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }
}
