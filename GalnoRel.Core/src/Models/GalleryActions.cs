namespace GalnoRel.Core.Models;

/// <summary>
/// One button the guest's gallery could offer, and whether the booth would.
/// </summary>
/// <param name="Offered">Whether the screen would draw it.</param>
/// <param name="Why">Set exactly when the button is left out, naming the setting that hides
/// it.</param>
/// <param name="WouldDo">What a tap does, stated affirmatively: the two words of a button are not
/// enough where "Delete" could mean the whole session or the print left on screen.</param>
public sealed record GalleryAction(string Label, bool Offered, string? Why, string WouldDo);

/// <summary>
/// What a guest's gallery can offer, as a validated action panel.
/// </summary>
public static class GalleryActions
{
    /// <summary>
    /// Every action the gallery switches allow, offered or not, in the order the guest sees them,
    /// so a missing button can say why it is missing.
    /// </summary>
    public static IReadOnlyList<GalleryAction> All(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var gallery = profile.GuestGallery;
        var all = new List<GalleryAction>();
        // A button its gallery switch turns off is left out entirely and gets no Why. Only buttons
        // switched on but blocked by another setting appear with Offered false.
        if (gallery.AllowText)
            all.Add(Channel(profile, "Sms", "Text it to me", "The photo is texted to a number the guest types in."));
        if (gallery.AllowEmail)
            all.Add(Channel(profile, "Email", "Email it to me", "The photo is emailed to an address the guest types in."));
        if (gallery.AllowQr)
            all.Add(Channel(profile, "Qr", "QR code", "A code appears for the guest to scan and take the photo away."));
        if (gallery.AllowReprint)
        {
            // Reprinting also needs the printer setting, so the gallery switch alone is not
            // enough.
            var reprints = profile.PrintOptions.AllowReprints;
            all.Add(new GalleryAction("Print again", reprints,
                reprints ? null
                    : "\"Allow reprints\" is off under Printers, so the booth leaves this button out.",
                "The strip is sent to the printer again. Every tap costs a sheet."));
        }
        // Delete is always offered once allowed. The PIN only changes what it says, and only when
        // a password is active. RequirePinToDelete without one asks nothing.
        if (gallery.AllowDelete)
            all.Add(new GalleryAction("Delete", true, null,
                profile.GuestGallery.RequirePinToDelete && profile.Security.PasswordActive
                    ? "The attendant password is asked for, then the session is removed from this booth for good."
                    : "The session is removed from this booth for good, with nothing asked first."));
        return all;
    }

    /// <summary>The actions this booth would offer, in display order.</summary>
    public static IReadOnlyList<GalleryAction> For(Profile profile) =>
        All(profile).Where(a => a.Offered).ToList();

    private static GalleryAction Channel(Profile profile, string channel, string label, string wouldDo)
    {
        // The first channel whose provider matches case-insensitively is used; later matches are
        // ignored.
        var provider = profile.DeliveryChannels.FirstOrDefault(
            c => string.Equals(c.Provider, channel, StringComparison.OrdinalIgnoreCase));
        var ready = provider is not null && DeliveryServices.IsReady(provider);
        // Why separates a channel that does not exist from one that IsReady refuses.
        return new GalleryAction(label, ready, ready ? null : provider is null
            ? "There is no " + DeliveryServices.ChannelLabel(channel) + " channel under Delivery, so the booth leaves this button out."
            : "The " + DeliveryServices.ChannelLabel(channel) + " channel under Delivery is not finished, so the booth leaves this button out.",
            wouldDo);
    }
}
