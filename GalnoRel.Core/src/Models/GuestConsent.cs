using System.Globalization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Opt-in boxes on guest forms: a question whose <see cref="FormField.ConsentFor"/> names the
/// question (an email or a phone number) it asks consent for. A ticked box is kept with the words
/// the guest saw and when they ticked it, beside the answer.
/// </summary>
public static class GuestConsent
{
    /// <summary>Stands for the venue's name in an opt-in box's words.</summary>
    public const string VenueToken = "{venue}";

    /// <summary>The answer suffix that names the question (the email or phone) a box asks consent
    /// for, as <see cref="Cloud.GuestList"/> reads it.</summary>
    public const string ForSuffix = ".for";

    /// <summary>The answer suffix the words a guest agreed to are kept under.</summary>
    public const string WordingSuffix = ".wording";

    /// <summary>The answer suffix the time a guest agreed is kept under, in UTC.</summary>
    public const string TimeSuffix = ".time";

    /// <summary>The venue opt-in boxes name: the profile's name, or null when it has none.</summary>
    public static string? VenueOf(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return string.IsNullOrWhiteSpace(profile.Name) ? null : profile.Name.Trim();
    }

    /// <summary>An opt-in box's words with the venue's name in place of {venue}.</summary>
    public static string Wording(string label, string venue)
        => (label ?? "").Replace(VenueToken, venue ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records, for each opt-in box of <paramref name="form"/>, the question it covers and, when
    /// ticked, the words and the time the guest agreed, beside the answers. A box ticked earlier
    /// keeps its first time; a box left unticked has no words or time.
    /// </summary>
    public static void Stamp(GuestForm form, IDictionary<string, string> answers, string? venue, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(answers);
        foreach (var box in form.Fields.Where(f => !string.IsNullOrWhiteSpace(f.ConsentFor) && f.Id.Length > 0))
        {
            answers[box.Id + ForSuffix] = box.ConsentFor!;
            var wordingKey = box.Id + WordingSuffix;
            var timeKey = box.Id + TimeSuffix;
            var ticked = answers.TryGetValue(box.Id, out var answer)
                         && string.Equals(answer?.Trim(), RepostCheckbox.Answer(true), StringComparison.OrdinalIgnoreCase);
            if (!ticked)
            {
                answers.Remove(wordingKey);
                answers.Remove(timeKey);
                continue;
            }

            answers[wordingKey] = StyledText.Plain(venue is null ? box.Label : Wording(box.Label, venue));
            if (!answers.ContainsKey(timeKey))
                answers[timeKey] = utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A sign-up form: name, email, and an opt-in box for news by email.</summary>
    public static GuestForm SignUpForm() => new()
    {
        Title = "Stay in touch",
        SubmitLabel = "Sign up",
        Fields =
        {
            new FormField { Id = "name", Label = "Your name", Kind = FormFieldKind.Text, Required = true },
            new FormField { Id = "email", Label = "Email", Kind = FormFieldKind.Email, Required = true },
            new FormField { Id = "email_opt_in", Label = "Send me news and offers from " + VenueToken + " by email", Kind = FormFieldKind.YesNo, ConsentFor = "email" },
        },
    };
}
