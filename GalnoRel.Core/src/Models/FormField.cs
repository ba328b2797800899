using System.Text;

namespace GalnoRel.Core.Models;

/// <summary>One question on a <see cref="GuestForm"/>. Its answer is kept under <see cref="Id"/>, which
/// can go on the strip as {id}.</summary>
public sealed class FormField
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public FormFieldKind Kind { get; set; }
    public bool Required { get; set; }

    /// <summary>The answers a choice offers, in order.</summary>
    public List<string> Options { get; set; } = [];

    /// <summary>
    /// Set on an opt-in box: the id of the question (an email or a phone number) it asks consent
    /// for. Null for every other question.
    /// </summary>
    public string? ConsentFor { get; set; }

    /// <summary>
    /// A name as a value is stored under: lower case, every run of other characters one underscore,
    /// none at either end, so it can never be a path. "Your Email!" gives "your_email"; null or a
    /// name of symbols only gives "".
    /// </summary>
    public static string Slug(string? name)
    {
        var sb = new StringBuilder();
        var pendingUnderscore = false;
        foreach (var ch in (name ?? "").Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                // The underscore is written only once a letter follows, so none is left at the end.
                if (pendingUnderscore && sb.Length > 0) sb.Append('_');
                sb.Append(ch);
                pendingUnderscore = false;
            }
            else
            {
                pendingUnderscore = true;
            }
        }
        return sb.ToString();
    }

    /// <summary>The id a label gives a new question: its <see cref="Slug"/>, or "field" when nothing is left.</summary>
    public static string IdFrom(string name)
    {
        var slug = Slug(name);
        return slug.Length > 0 ? slug : "field";
    }
}
