namespace GalnoRel.Core.Models;

/// <summary>
/// The questions a screen asks the guest, how the form looks, and the steps its submit button
/// runs. Blank colours, font and words leave the booth's own look in place.
/// </summary>
public sealed class GuestForm
{
    public string Title { get; set; } = "";
    public List<FormField> Fields { get; set; } = [];

    /// <summary>The words on the submit button. Blank shows "Continue".</summary>
    public string SubmitLabel { get; set; } = "";

    /// <summary>Whether a screen button submits the form, so the form shows no button of its own.</summary>
    public bool UseAScreenButton { get; set; }

    /// <summary>The steps submitting runs, after the answers are remembered.</summary>
    public List<BoothAction> OnSubmitActions { get; set; } = [];

    public string BackgroundColor { get; set; } = "";
    public string ButtonColor { get; set; } = "";
    public string FieldColor { get; set; } = "";
    public string TextColor { get; set; } = "";
    public string FontFamily { get; set; } = "";
    public double CornerRadius { get; set; } = 12;

    /// <summary>
    /// The required questions <paramref name="answers"/> leaves blank, in form order. Answers are
    /// found by field id; an opt-in box is the guest's to tick, so it is never missing.
    /// </summary>
    public IReadOnlyList<FormField> MissingRequired(IReadOnlyDictionary<string, string> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        // The answers may or may not ignore case in their keys, so a key in other case counts too.
        bool Answered(FormField field) =>
            answers.TryGetValue(field.Id, out var given)
                ? !string.IsNullOrWhiteSpace(given)
                : answers.Any(a => string.Equals(a.Key, field.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Value));
        return Fields.Where(f => f.Required && string.IsNullOrWhiteSpace(f.ConsentFor) && !Answered(f)).ToList();
    }

    /// <summary>Takes a question off the form, and the opt-in boxes that pointed at it lose their target.</summary>
    public void RemoveField(FormField field)
    {
        if (!Fields.Remove(field)) return;
        foreach (var other in Fields.Where(f => string.Equals(f.ConsentFor, field.Id, StringComparison.Ordinal)))
            other.ConsentFor = null;
    }
}
