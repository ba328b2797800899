using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Camera.Nikon;

/// <summary>
/// Runs a module DLL's entry point. The module lives on one STA thread for its whole life: work is submitted there and completes asynchronously, and while
/// no work is waiting the thread pumps the module so it can report.
/// </summary>
internal sealed class NikonModule : IDisposable
{
    /// <summary>Searches the directory the DLL is loaded from for its dependencies.</summary>
    private const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;

    /// <summary>Searches the application directory, the system directory and directories added with <c>AddDllDirectory</c>, but not the current
    /// directory.</summary>
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

    /// <summary>
    /// Every call into the entry point has to run on this thread; OnModuleThread lets callers check
    /// that they are on it.
    /// </summary>
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _work = new();
    /// <summary>
    /// Volatile because Dispose sets it from another thread while Run reads it in its loop
    /// condition.
    /// </summary>
    private volatile bool _stopping;
    private nint _library;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryExW")]
    private static extern nint LoadLibraryExW(string path, nint reserved, uint flags);

    /// <summary>How often an idle pump gives the module its chance to report.</summary>
    public TimeSpan IdlePump { get; private set; } = DefaultIdlePump;

    private static readonly TimeSpan DefaultIdlePump = TimeSpan.FromMilliseconds(50);

    /// <summary>The one exported function, resolved rather than declared.</summary>
    public NikonMaidNative.MAIDEntryPoint? Entry
    {
        get;
        private set;
    }

    public string Name { get; private set; } = "";

    public string Path
    {
        get;
    }

    public NikonMaidObject? Root
    {
        get;
        private set;
    }

    public NikonModule(string modulePath)
    {
        Path = modulePath;

        // A background thread, so a module that is never disposed does not keep the process alive.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Nikon MAID"
        };

        // The apartment state must be set before Start; setting it once the thread is running
        // throws.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>
    /// Loads the DLL, resolves its entry point, opens the root module object and switches it into controller mode where the module allows it.
    /// </summary>
    public Task OpenAsync()
    {
        return InvokeAsync(
            () =>
            {
                // These flags look for the module's dependencies beside the module itself and
                // never in the current directory.
                _library = LoadLibraryExW(Path, nint.Zero, LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);

                if (_library == nint.Zero)
                {
                    int error = Marshal.GetLastWin32Error();

                    throw new InvalidOperationException(
                        $"Could not load the Nikon module '{System.IO.Path.GetFileName(Path)}' (Windows error {error}). The module needs NkdPTP.dll - and on the 2023 and later SDKs dnssd.dll and NkRoyalmile.dll - in the same folder, and it must be the 64-bit build from the SDK's x64 folder.");
                }

                nint proc = NikonMaidNative.GetProcAddress(_library, NikonMaidNative.EntryPointName);

                if (proc == nint.Zero)
                {
                    throw new InvalidOperationException($"'{System.IO.Path.GetFileName(Path)}' does not export {NikonMaidNative.EntryPointName}, so it is not a Nikon camera module.");
                }

                // The delegate is created on the module thread and only ever invoked through jobs
                // queued to that thread.
                Entry = Marshal.GetDelegateForFunctionPointer<NikonMaidNative.MAIDEntryPoint>(proc);

                // The root object has ID 0 and no parent; every other object hangs below it.
                Root = new NikonMaidObject(this, null, 0, NikonMaidNative.kNkMAIDObjectType_Module);
                Root.Open();

                Name = Root.TryGetString(NikonMaidNative.kNkMAIDCapability_Name) ?? "";

                uint? asyncRate = Root.TryGetUnsigned(NikonMaidNative.kNkMAIDCapability_AsyncRate);

                // The module's own rate is used only if it lies in 1-1999 ms, so a zero or
                // implausibly large value falls back to 50 ms.
                if (asyncRate is > 0 and < 2000)
                {
                    IdlePump = TimeSpan.FromMilliseconds(asyncRate.Value);
                }

                // Controller mode is set only where the module reports it can be set, so modules
                // without it still open.
                if (Root.Supports(NikonMaidNative.kNkMAIDCapability_ModuleMode, NikonMaidNative.kNkMAIDCapOperation_Set))
                {
                    Root.TrySetUnsigned(NikonMaidNative.kNkMAIDCapability_ModuleMode, NikonMaidNative.kNkMAIDModuleMode_Controller);
                }
            });
    }

    public bool OnModuleThread
    {
        get
        {
            return ReferenceEquals(Thread.CurrentThread, _thread);
        }
    }

    /// <summary>Closes the module and releases the thread. Work submitted afterwards gets an error rather than a call into a closed module.</summary>
    public void Dispose()
    {
        // A second call returns at once, but two concurrent first calls can both get past this
        // check.
        if (_stopping)
        {
            return;
        }

        try
        {
            // The teardown is queued like any other job so that Close and FreeLibrary run on the
            // module thread. The wait is capped at 5 seconds, so a hung module cannot block
            // shutdown indefinitely.
            InvokeAsync(
                    () =>
                    {
                        try
                        {
                            Root?.Close();
                        }
                        catch (Exception)
                        {
                            // Shutdown - nothing useful to do if closing the module fails.
                        }

                        Root = null;

                        if (_library != nint.Zero)
                        {
                            NikonMaidNative.FreeLibrary(_library);
                            _library = nint.Zero;
                        }
                    })
                .Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
            // Shutdown - nothing useful to do if closing the module fails.
        }

        // This is set only after the teardown job was queued; setting it earlier would make
        // InvokeAsync reject that job.
        _stopping = true;
        _work.CompleteAdding();

        // The queue is disposed only if the thread has exited, because a thread still inside
        // TryTake would fault on a disposed collection.
        if (_thread.Join(TimeSpan.FromSeconds(5)))
        {
            _work.Dispose();
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> job)
    {
        // Continuations run asynchronously so that awaiting code never resumes on, and holds up,
        // the module thread.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        if (_stopping)
        {
            completion.SetException(new InvalidOperationException("The Nikon module has been closed."));

            return completion.Task;
        }

        try
        {
            _work.Add(
                () =>
                {
                    try
                    {
                        completion.TrySetResult(job());
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                });
        }
        catch (Exception exception)
        {
            // Add throws once adding is complete, which happens when Dispose runs between the
            // _stopping check and this call; the caller gets the same closed error.
            completion.TrySetException(new InvalidOperationException("The Nikon module has been closed.", exception));
        }

        return completion.Task;
    }

    public Task InvokeAsync(Action job)
    {
        return InvokeAsync<bool>(
            () =>
            {
                job();
                return true;
            });
    }

    /// <summary>Pumps the module through the normal work queue, so the entry point is only ever called from the module thread.</summary>
    public Task PumpAsync()
    {
        return InvokeAsync(
            () =>
            {
                Root?.Async();
            });
    }

    /// <summary>
    /// Takes work as it is asked for and pumps the module otherwise.
    /// </summary>
    private void Run()
    {
        while (!_stopping)
        {
            // The wait doubles as the pump interval: a job that arrives wakes the thread at once,
            // and the pump runs only when none has arrived within IdlePump.
            if (_work.TryTake(out Action? job, (int)IdlePump.TotalMilliseconds))
            {
                try
                {
                    job();
                }
                catch (Exception)
                {
                    // A failed job has already faulted its own task; the thread has to outlive one bad call.
                }

                // The loop goes straight back to the queue, so under steady work the module is not
                // pumped between jobs.
                continue;
            }

            try
            {
                Root?.Async();
            }
            catch (Exception)
            {
                // A failed pump must not end the thread.
            }
        }
    }
}
