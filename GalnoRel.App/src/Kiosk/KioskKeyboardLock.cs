using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// Keeps window-manager shortcuts from firing while the kiosk is the window in front.
///
/// Alt+Tab, Ctrl+Esc, the Win keys and the like are common ways a guest gets out to the desktop.
/// A low-level keyboard hook sees those combinations as keystrokes before the shell acts on them, so it
/// can swallow them.
///
/// The hook is global, so every decision is gated on <see cref="BoothIsInFront"/>: while anything else
/// has focus, all keys pass through. <see cref="Dispose"/> removes the hook.
/// </summary>
internal sealed class KioskKeyboardLock : IDisposable
{
    // Low-level keyboard hook constants, as in WinUser.h.
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int LLKHF_ALTDOWN = 0x20;

    // Virtual-key codes for the keys involved.
    private const int VK_TAB = 0x09;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_CONTROL = 0x11;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_APPS = 0x5D; // application/context menu key

    private readonly HookProc _proc;
    private nint _hook;
    /// <summary>
    /// Only windows owned by this process count as the booth being in front.
    /// </summary>
    private readonly uint _ourProcess = (uint)Environment.ProcessId;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookType, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    public KioskKeyboardLock()
    {
        _proc = OnKey;   // hold the delegate so it isn't collected while registered
        using ProcessModule? module = Process.GetCurrentProcess().MainModule;
        // A low-level hook with thread id 0 sees keystrokes for the whole desktop, which is why
        // every decision is gated.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
    }

    /// <summary>
    /// False when the hook could not be installed; in that case no key is blocked.
    /// </summary>
    public bool Active => _hook != 0;


    private nint OnKey(int code, nint message, nint data)
    {
        // A negative code has to go straight on to the next hook.
        if (code >= 0 && BoothIsInFront())
        {
            KeyboardHookData info = Marshal.PtrToStructure<KeyboardHookData>(data);
            bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
            if (ShouldSwallow(info, down)) return 1; // non-zero = swallow, don't pass along
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// Swallow only the combinations that reach the desktop / another window. Everything else — a Ctrl+A
    /// or a plain letter in a form — must pass through to the booth untouched.
    /// Window switching (Alt+Tab / Shift+Alt+Tab / Ctrl+Alt+Tab / Alt+Esc), Start and task manager
    /// (Ctrl+Esc / Ctrl+Shift+Esc), the menu key, and the Win keys that open Start/desktop.
    private static bool ShouldSwallow(KeyboardHookData key, bool isDown)
    {
        int vk = (int)key.VkCode;
        bool altHeld = (key.Flags & LLKHF_ALTDOWN) != 0;
        // The hook data flags only whether Alt is down. Ctrl comes from the async key state, whose
        // 0x8000 bit means the key is down now.
        bool ctrlHeld = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;

        // This applies to releases as well, because letting go of a lone Win key is what opens
        // Start.
        if (vk is VK_LWIN or VK_RWIN) return true; // never open Start / Search / call the desktop

        // The other combinations are caught on key-down only. A release of Tab or Esc passes
        // through.
        if (!isDown) return false;
        if (altHeld && (vk == VK_TAB || vk == VK_ESCAPE)) return true; // Alt+Tab / Shift+Alt+Tab / Alt+Esc
        // Shift is not checked, so Ctrl+Shift+Esc is caught as well. The menu key is caught with
        // or without modifiers.
        if ((ctrlHeld && vk == VK_ESCAPE) || vk == VK_APPS) return true;
        return false;
    }

    /// <summary>
    /// True when the booth is the window in front. The hook is global, so without this gate the
    /// swallowing would go on eating combinations while anything else has focus.
    /// </summary>
    private bool BoothIsInFront()
    {
        nint foreground = GetForegroundWindow();
        // With no foreground window, for example during a focus change, all keys pass through.
        if (foreground == 0) return false;
        GetWindowThreadProcessId(foreground, out uint owner);
        return owner == _ourProcess;
    }

    public void Dispose()
    {
        // Safe to call twice: the handle is zeroed after the first unhook.
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    /// <summary>
    /// The low-level keyboard hook callback. <paramref name="code"/> below zero means the event must be
    /// passed on untouched; otherwise <paramref name="message"/> is the keyboard message and
    /// <paramref name="data"/> points at a <c>KBDLLHOOKSTRUCT</c>. A non-zero return swallows the key.
    /// </summary>
    private delegate nint HookProc(int code, nint message, nint data);

    /// <summary>
    /// The unmanaged <c>KBDLLHOOKSTRUCT</c>, read in <see cref="OnKey"/>, with the layout defined in
    /// <c>WinUser.h</c>.
    /// </summary>
    private struct KeyboardHookData
    {
        /// <summary>
        /// The field order and sizes must match KBDLLHOOKSTRUCT. ExtraInfo is pointer-sized.
        /// </summary>
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
