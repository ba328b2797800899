using System.Buffers.Text;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The phone link's shared rules: which pushes a phone hears unless it chose, which of them
/// move money, which permission each command needs, and the url-safe base64 its keys travel in.
/// </summary>
public static class PhoneLink
{
    /// <summary>What a phone is pushed when it has not chosen: every group the booth pushes.</summary>
    public static readonly IReadOnlyList<string> DefaultAlerts =
        ["problems", "sales", "declines", "codes", "sessions", "changes", "summary"];

    /// <summary>The groups that tell of money, which a phone hears only if it may see the sales.</summary>
    public static readonly IReadOnlyList<string> MoneyGroups = ["sales", "declines", "codes", "summary"];

    /// <summary>
    /// The <see cref="PhonePerms"/> a command needs, or null for one no permission covers.
    /// </summary>
    public static string? PermFor(string command) => command switch
    {
        RemoteControl.ResetPaper => PhonePerms.Paper,
        RemoteControl.Pause or RemoteControl.Resume or RemoteControl.Restart
            or RemoteControl.Refresh or RemoteControl.UpdateRestart => PhonePerms.Run,
        RemoteProfiles.Switch or RemoteProfiles.Upload => PhonePerms.Run,
        RemoteControl.SetPrices or RemoteControl.SetDiscounts or RemoteControl.BypassPayment => PhonePerms.Money,
        RemoteControl.SwapOverlay => PhonePerms.Strips,
        GuestList.DeleteCommand => PhonePerms.Guests,
        _ => null,
    };

    /// <summary>Bytes from url-safe base64, padded or not.</summary>
    /// <exception cref="FormatException">The text is not url-safe base64.</exception>
    public static byte[] FromBase64Url(string text) => Base64Url.DecodeFromChars(text.Trim().TrimEnd('='));

    /// <summary>Bytes as url-safe base64 without padding.</summary>
    public static string ToBase64Url(byte[] bytes) => Base64Url.EncodeToString(bytes);
}
