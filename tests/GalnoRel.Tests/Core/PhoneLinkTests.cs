/*
 * Checks the booth side of the phone link against PhoneSide, which builds joins and commands as a
 * phone would. Pairing derives a key from the PIN and booth name, and a join is proved with the
 * pairing key, nonce, code and the phone's public key. Commands go through three steps in order:
 * opened with the shared key, parsed for booth and age, then verified against the paired phone's
 * public key. The last tests cover what each phone's permissions allow and how free sessions are
 * counted.
 */
using System.Security.Cryptography;
using GalnoRel.Core.Cloud;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public sealed class PhoneLinkTests
{
    private const string Booth = "b-0123456789";
    private static readonly DateTime Now = new(2026, 3, 20, 18, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A fresh random key on each run; the tests only need both sides to share it.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void A_join_counts_only_with_the_pin_the_nonce_and_the_number_it_was_made_for()
    {
        using var phone = new PhoneSide();
        using var other = new PhoneSide();
        // The join is made for nonce n1 and code 123456, and each check below changes one input.
        var join = PhoneLink.ParsePair(phone.Join(Key, "nsu-booth", "n1", "123456"))!;

        // PhoneSide, given a padded PIN and a differently cased booth name, must reach the same
        // topic as the booth with the clean values.
        Assert.Equal(PhoneSide.TopicFor(PhoneSide.KeyFor(" 2468 ", "NSU-Booth"), "nsu-booth"),
            PhoneLink.PairTopic(PhoneLink.DeriveKey("2468", "nsu-booth"), "nsu-booth"));
        Assert.True(PhoneLink.CheckJoin(Key, "nsu-booth", "n1", "123456", phone.PublicKey, join.Proof));
        Assert.False(PhoneLink.CheckJoin(Key, "nsu-booth", "n1", "123457", phone.PublicKey, join.Proof));
        Assert.False(PhoneLink.CheckJoin(Key, "nsu-booth", "n2", "123456", phone.PublicKey, join.Proof));
        Assert.False(PhoneLink.CheckJoin(Key, "nsu-booth", "n1", "123456", other.PublicKey, join.Proof));
        Assert.False(PhoneLink.CheckJoin(RandomNumberGenerator.GetBytes(32), "nsu-booth", "n1", "123456", phone.PublicKey, join.Proof));
        // A proof that is not base64 gives false rather than an exception.
        Assert.False(PhoneLink.CheckJoin(Key, "nsu-booth", "n1", "123456", phone.PublicKey, "not base64!"));
    }

    [Fact]
    public void A_sealed_and_signed_command_opens_and_verifies_and_a_changed_one_does_not()
    {
        using var phone = new PhoneSide();
        using var stranger = new PhoneSide();
        var paired = new PairedPhone { Id = "p-1", PublicKey = phone.PublicKey };
        string body = phone.Command(Key, "p-1", Booth, "pause", null, Now);

        // Opened one minute after it was made, which is within RemoteControl.MaxAge, and for this
        // booth, the command parses.
        var command = PhoneLink.ParseCommand(PhoneLink.OpenCommand(body, Key)!, Booth, Now.AddMinutes(1))!;
        Assert.Equal(("pause", "p-1"), (command.Command.Command, command.PhoneId));
        Assert.True(PhoneLink.Verify(paired, command));

        byte[] tampered = PhoneLink.FromBase64Url(body);
        // Flipping one bit of the sealed bytes makes opening fail, and so does the wrong key.
        tampered[20] ^= 1;
        Assert.Null(PhoneLink.OpenCommand(PhoneLink.ToBase64Url(tampered), Key));
        Assert.Null(PhoneLink.OpenCommand(body, RandomNumberGenerator.GetBytes(32)));
        // Changing Args after opening breaks the phone's signature.
        Assert.False(PhoneLink.Verify(paired, command with { Command = command.Command with { Args = "{}" } }));
        // The stranger seals with the shared key, so its command opens and parses, but the
        // signature is not from the paired phone's key.
        var forged = PhoneLink.ParseCommand(PhoneLink.OpenCommand(stranger.Command(Key, "p-1", Booth, "pause", null, Now), Key)!, Booth, Now)!;
        Assert.False(PhoneLink.Verify(paired, forged));
        // One second past MaxAge is too old, and a command for another booth id is rejected.
        Assert.Null(PhoneLink.ParseCommand(PhoneLink.OpenCommand(body, Key)!, Booth, Now + RemoteControl.MaxAge + TimeSpan.FromSeconds(1)));
        Assert.Null(PhoneLink.ParseCommand(PhoneLink.OpenCommand(body, Key)!, "b-other", Now));
    }

    [Fact]
    public void Each_phone_may_do_what_its_permissions_cover_and_a_partner_counts_its_free_sessions()
    {
        // Null permissions stand for the owner, who is allowed every known command.
        var owner = new PairedPhone { Perms = null };
        var technician = new PairedPhone { Perms = [PhonePerms.Paper] };
        var partner = new PairedPhone { Perms = [PhonePerms.Free] };

        Assert.True(PhoneLink.Allows(owner, RemoteControl.SetPrices));
        Assert.True(PhoneLink.Allows(technician, RemoteControl.ResetPaper));
        Assert.False(PhoneLink.Allows(technician, RemoteControl.Restart));
        // phone-alerts is allowed even though only the paper permission was granted.
        Assert.True(PhoneLink.Allows(technician, "phone-alerts"));
        // An unknown command is refused, even to the owner.
        Assert.False(PhoneLink.Allows(owner, "format-disk"));
        Assert.True(PhoneLink.Allows(partner, RemoteControl.BypassPayment));
        // Only a phone with the Free permission has its payment bypass counted against free
        // sessions.
        Assert.True(PhoneLink.CountsFree(partner, RemoteControl.BypassPayment));
        Assert.False(PhoneLink.CountsFree(owner, RemoteControl.BypassPayment));
        Assert.False(PhoneLink.Allows(partner, RemoteControl.SetPrices));
    }

    [Fact]
    public void Free_sessions_come_from_a_running_offer_first_then_the_month_on_the_booth_clock()
    {
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+2", TimeSpan.FromHours(2), "UTC+2", "UTC+2");
        var now = new DateTime(2026, 3, 31, 23, 0, 0, DateTimeKind.Utc);   // already April on the booth's clock
        var phone = new PairedPhone
        {
            Perms = [PhonePerms.Free], FreePerMonth = 2,
            FreePromos = [new FreePromo("spring", "Spring", now.AddDays(-1), now.AddDays(3), 1),
                          new FreePromo("old", "Old", now.AddDays(-9), now.AddDays(-2), 5)],
            FreeUsed = ["2026-03-31T22:30:00.0000000Z|month", "2026-03-31T21:00:00.0000000Z|month", "garbled"],
        };

        // Of the month uses, the 22:30 UTC one falls at 00:30 local in the new month and counts.
        // The 21:00 UTC one falls in the old month and the garbled entry is skipped, which leaves
        // 2 - 1 = 1. The running Spring offer adds 1 and the expired offer adds nothing, so 2 are
        // left.
        var free = PhoneLink.FreeFor(phone, now, zone);
        Assert.Equal((2, 1, "Spring", 1), (free.Left, free.MonthLeft, free.Promo, free.PromoLeft));
        // The month resets at the local midnight that ends the booth's month, which at UTC+2 is
        // 22:00 UTC.
        Assert.Equal(new DateTime(2026, 4, 30, 22, 0, 0), free.ResetsUtc);
        // A running offer is spent before the monthly allowance.
        Assert.Equal("spring", PhoneLink.FreePool(phone, now, zone));

        // Using the offer's one session moves the pool to the month, and using the last monthly
        // session leaves none.
        phone.FreeUsed.Add(now.AddMinutes(-5).ToString("o") + "|spring");
        Assert.Equal("month", PhoneLink.FreePool(phone, now, zone));
        phone.FreeUsed.Add(now.AddMinutes(-1).ToString("o") + "|month");
        Assert.Null(PhoneLink.FreePool(phone, now, zone));
        Assert.Equal(0, PhoneLink.FreeFor(phone, now, zone).Left);
    }
}
