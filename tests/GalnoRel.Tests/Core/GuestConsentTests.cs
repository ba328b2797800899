/*
 * Checks that the sign-up form's email opt-in reaches the guest list. The booth stores the answers
 * with RememberFormAnswers, and RowFor serializes them into a GuestSource and reads that back as a
 * GuestRow, whose email, consent flag and consent wording are then checked.
 */
using System.Text.Json;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class GuestConsentTests
{
    /// <summary>
    /// The profile name is used in the consent wording the guest sees.
    /// </summary>
    private static Profile SignUp() => new()
    {
        Id = "party",
        Name = "The Grand Hall",
        StartScreenId = "form",
        Screens = [new Screen { Id = "form", Form = GuestConsent.SignUpForm() }],
    };

    /// <summary>
    /// Builds a guest source for one session from the answers as JSON and reads back its row.
    /// </summary>
    private static GuestRow? RowFor(IReadOnlyDictionary<string, string> answers) =>
        GuestList.Read(new GuestSource("ABCD1234", DateTime.UtcNow, "party", null, JsonSerializer.Serialize(answers)));

    [Fact]
    public void A_ticked_opt_in_reaches_the_guest_list_with_the_words_the_guest_saw()
    {
        var booth = new BoothStateMachine(SignUp());

        booth.RememberFormAnswers(new Dictionary<string, string> { ["name"] = "Ann", ["email"] = "ann@example.com", ["email_opt_in"] = "Yes" });

        GuestRow row = RowFor(booth.FormAnswers)!;
        Assert.Equal("ann@example.com", row.Email);
        Assert.True(row.EmailOk);
        // The consent text stored is the opt-in label, with the profile's name in it.
        Assert.Equal("Send me news and offers from The Grand Hall by email", row.EmailConsent);
    }

    [Fact]
    public void An_unticked_opt_in_keeps_the_contact_but_no_consent()
    {
        var booth = new BoothStateMachine(SignUp());

        booth.RememberFormAnswers(new Dictionary<string, string> { ["email"] = "ann@example.com", ["email_opt_in"] = "No" });

        GuestRow row = RowFor(booth.FormAnswers)!;
        Assert.Equal("ann@example.com", row.Email);
        // Answering No keeps the email but records neither consent nor its wording.
        Assert.False(row.EmailOk);
        Assert.Null(row.EmailConsent);
    }
}
