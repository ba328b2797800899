namespace GalnoRel.Camera;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Loader lookup for native libraries imported by this assembly. Registered
/// names resolve through <see cref="Resolve"/>; everything else falls through
/// to the default probe.
/// </summary>
internal static class CameraNativeLibraries
{
    static readonly object Gate = new();
    static readonly Dictionary<string, Func<IntPtr>> Loaders =
        new Dictionary<string, Func<IntPtr>>(StringComparer.OrdinalIgnoreCase);
    static bool _installed;

    /// <summary>
    /// Routes imports of <paramref name="libraryName"/> to <paramref name="load"/>'s
    /// handle. A load delegate that throws falls through to the default probe
    /// instead of failing the resolver outright.
    /// </summary>
    public static void Register(string libraryName, Func<IntPtr> load)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryName);
        ArgumentNullException.ThrowIfNull(load);
        lock (Gate)
        {
            // A later registration for the same name, in any casing, replaces the earlier loader.
            Loaders[libraryName] = load;
            // SetDllImportResolver may be called only once per assembly, so the flag stops a
            // second install that would throw.
            if (_installed)
            {
                return;
            }

            NativeLibrary.SetDllImportResolver(typeof(CameraNativeLibraries).Assembly, Resolve);
            _installed = true;
        }
    }

    /// <summary>
    /// The loader's probe for this assembly's imports: unregistered names and
    /// failed loads return <see cref="IntPtr.Zero"/> and keep the default search.
    /// </summary>
    internal static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        Func<IntPtr>? load;
        lock (Gate)
        {
            // The loader is read under the lock but called outside it, so a slow load does not
            // block registrations.
            Loaders.TryGetValue(libraryName, out load);
        }

        if (load is null)
        {
            return IntPtr.Zero;
        }

        try
        {
            return load();
        }
        catch (Exception)
        {
            // Returning zero hands the import back to the default search rather than surfacing the
            // loader's exception.
            return IntPtr.Zero;
        }
    }
}
