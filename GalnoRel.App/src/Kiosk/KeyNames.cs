using System.Text;
using System.Windows.Input;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// What to call a key combination on screen. <c>Key.ToString()</c> does not do: it says <c>OemComma</c>
/// for the comma.
/// </summary>
internal static class KeyNames
{
    public static string? Describe(KeyEventArgs e)
    {
        // While Alt is held WPF reports Key.System, and the real key is in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier on its own, or a key still being composed by an input method, names nothing.
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.ImeProcessed
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.DeadCharProcessed)
            return null;

        var text = new StringBuilder();
        // Modifiers are read at the time of the call, always in the order Ctrl, Shift, Alt. The
        // Win key is never named.
        ModifierKeys modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control)) text.Append("Ctrl+");
        if (modifiers.HasFlag(ModifierKeys.Shift)) text.Append("Shift+");
        if (modifiers.HasFlag(ModifierKeys.Alt)) text.Append("Alt+");
        text.Append(Plain(key));
        return text.ToString();
    }

    private static string Plain(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "Numpad " + ((int)key - (int)Key.NumPad0),
        Key.Return => "Enter", Key.Back => "Backspace",
        Key.OemPlus => "=", Key.OemMinus => "-", Key.OemComma => ",", Key.OemPeriod => ".",
        Key.OemQuestion => "/", Key.OemSemicolon => ";", Key.OemQuotes => "'",
        Key.OemOpenBrackets => "[", Key.OemCloseBrackets => "]",
        Key.OemTilde => "`", Key.OemPipe or Key.OemBackslash => "\\",
        _ => key.ToString(),
    };
}
