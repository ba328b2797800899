using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// The guest form, drawn in code so the screen has no native chrome in it. Every surface here takes the
/// shop's colours from the form, with a fallback for each.
/// </summary>
internal sealed class FormVisuals
{
    private readonly GuestForm _form;
    private readonly string? _venue;
    /// <summary>
    /// Keys compare without regard to case, so "Email" and "email" name the same row. ShowMissing
    /// matches ids the same way.
    /// </summary>
    private readonly Dictionary<string, (Border Field, TextBlock Value)> _rows = new(StringComparer.OrdinalIgnoreCase);

    private FormVisuals(GuestForm form, Border root, TextBlock problem, Border submit, string? venue)
    {
        _form = form;
        _venue = venue;
        Root = root;
        Problem = problem;
        Submit = submit;
    }

    public Border Root { get; }
    public TextBlock Problem { get; }
    public Border Submit { get; }
    /// <summary>
    /// Build the form's visuals. <paramref name="onTap"/> and <paramref name="onSubmit"/> turn clicks on;
    /// without either, the panel does not take hits at all. <paramref name="venue"/>, when given, is put
    /// into the wording of each consent box.
    /// </summary>
    public static FormVisuals Build(GuestForm form, IReadOnlyDictionary<string, string> values,
                                    Action<FormField>? onTap, Action? onSubmit,
                                    Func<string, FontFamily?>? resolveFont = null, string? venue = null)
    {
        // Without either handler the panel only shows the form: it takes no hits, hides its scroll
        // bar and keeps the arrow cursor.
        bool interactive = onTap is not null || onSubmit is not null;
        string family = string.IsNullOrWhiteSpace(form.FontFamily) ? "Segoe UI" : form.FontFamily;
        // A resolver that returns null falls back to the family by name, so a missing font never
        // leaves the text without one.
        var font = resolveFont?.Invoke(family) ?? new FontFamily(family);
        var primary = Brush(form.TextColor, Colors.White);
        // The same colour as the text at 150 of 255 alpha, about 59%, for labels.
        var muted = new SolidColorBrush(Color.FromArgb(150, primary.Color.R, primary.Color.G, primary.Color.B));
        // A negative radius from the form is treated as zero, which draws square corners.
        double corners = Math.Max(0, form.CornerRadius);

        var body = new StackPanel();
        if (!string.IsNullOrWhiteSpace(form.Title))
        {
            var title = new TextBlock { FontFamily = font, FontSize = 34, FontWeight = FontWeights.Bold,
                                        Foreground = primary, TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(0, 0, 0, 18) };
            title.SetStyled(form.Title);
            body.Children.Add(title);
        }

        var problem = new TextBlock
        {
            FontFamily = font, Foreground = new SolidColorBrush(Color.FromRgb(255, 168, 160)),
            FontSize = 18, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };

        var submitLabel = new TextBlock { FontFamily = font, FontSize = 24, FontWeight = FontWeights.SemiBold,
                                          Foreground = Brushes.White };
        submitLabel.SetStyled(string.IsNullOrWhiteSpace(form.SubmitLabel) ? "Continue" : form.SubmitLabel);
        // The button's corners are capped at 14 and the fields' at 12, so a form radius of 20
        // gives a panel at 20, a button at 14 and fields at 12.
        var submit = new Border
        {
            Child = submitLabel,
            Background = Brush(form.ButtonColor, Color.FromRgb(37, 99, 235)),
            CornerRadius = new CornerRadius(Math.Min(corners, 14)),
            Padding = new Thickness(36, 14, 36, 14),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = interactive ? Cursors.Hand : Cursors.Arrow,
        };
        if (onSubmit is not null) submit.MouseLeftButtonUp += (_, _) => onSubmit();
        // Hidden but still added to the panel, so Submit always refers to a real element.
        if (form.UseAScreenButton) submit.Visibility = Visibility.Collapsed;

        var panel = new Border
        {
            Background = Brush(form.BackgroundColor, Color.FromArgb(242, 16, 24, 40)),
            CornerRadius = new CornerRadius(corners),
            Padding = new Thickness(28, 24, 28, 24),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 4, Opacity = 0.5, Color = Colors.Black },
            IsHitTestVisible = interactive,
            Child = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = interactive ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
            },
        };
        var visuals = new FormVisuals(form, panel, problem, submit, venue);

        // Rows go in before the warning and the button, so those two always sit below the last
        // field.
        foreach (FormField field in form.Fields)
            body.Children.Add(visuals.BuildRow(field, font, primary, muted, corners, onTap));
        body.Children.Add(problem);
        body.Children.Add(submit);
        // This has to run after the rows are built, because Refresh only updates fields already
        // recorded in _rows.
        visuals.Refresh(values);

        return visuals;
    }

    private Border BuildRow(FormField field, FontFamily font, Brush text, Brush muted, double radius, Action<FormField>? onTap)
    {
        // A consent box is a tick box, not a field to type into.
        if (IsConsentBox(field)) return BuildCheckRow(field, font, text, radius, onTap);

        var label = new TextBlock { FontFamily = font, FontSize = 17, Foreground = muted, TextWrapping = TextWrapping.Wrap };
        // Required fields get a trailing asterisk after the shop's own label.
        label.SetStyled(field.Required ? field.Label + " *" : field.Label);
        var value = new TextBlock { FontFamily = font, FontSize = 26, Foreground = text,
                                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };

        var child = new StackPanel();
        child.Children.Add(label);
        child.Children.Add(value);
        var tile = new Border
        {
            Child = child,
            Background = Brush(_form.FieldColor, Color.FromRgb(30, 35, 48)),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(Math.Min(radius, 12)),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = onTap is null ? Cursors.Arrow : Cursors.Hand,
        };
        if (onTap is not null) tile.MouseLeftButtonUp += (_, _) => onTap(field);

        // For a typed field the stored text block holds the value or its placeholder.
        _rows[field.Id] = (tile, value);
        return tile;
    }

    /// <summary>A checkbox that records consent for something.</summary>
    public static bool IsConsentBox(FormField field) =>
        field.Kind == FormFieldKind.YesNo && !string.IsNullOrWhiteSpace(field.ConsentFor);

    /// <summary>
    /// The tick box carries the shop's own wording as its label, laid out as a browser lays one out: the
    /// square first, its words beside it, and the whole row the tap target.
    /// </summary>
    private Border BuildCheckRow(FormField field, FontFamily font, Brush text, double radius, Action<FormField>? onTap)
    {
        var tick = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold, Foreground = text,
                                   HorizontalAlignment = HorizontalAlignment.Center,
                                   VerticalAlignment = VerticalAlignment.Center };
        // Aligned to the top so that wording over several lines keeps the box beside its first
        // line.
        var ballot = new Border { Width = 34, Height = 34, BorderBrush = text, BorderThickness = new Thickness(2),
                                  CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Top,
                                  Child = tick };
        var words = new TextBlock { FontFamily = font, FontSize = 18, Foreground = text,
                                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(14, 0, 0, 0) };
        // With a venue, the wording names it.
        words.SetStyled(_venue is null ? field.Label : GuestConsent.Wording(field.Label, _venue));
        // A DockPanel fills the rest of the row with its last child, so the words take all the
        // width the box leaves.
        var row = new DockPanel();
        DockPanel.SetDock(ballot, Dock.Left);
        row.Children.Add(ballot);
        row.Children.Add(words);
        var tile = new Border
        {
            Child = row,
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(Math.Min(radius, 12)), Padding = new Thickness(6, 8, 6, 8),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = onTap is null ? Cursors.Arrow : Cursors.Hand,
        };
        // Named from its wording, the way a browser names a checkbox by its label.
        System.Windows.Automation.AutomationProperties.SetName(tile, StyledText.Plain(words.Text.Length > 0 ? words.Text : field.Label));
        if (onTap is not null) tile.MouseLeftButtonUp += (_, _) => onTap(field);

        // For a tick box the stored text block is the tick itself, so Refresh and IsTicked read
        // the tick mark.
        _rows[field.Id] = (tile, tick);
        return tile;
    }

    /// <summary>Whether the tick box with this id is ticked.</summary>
    public bool IsTicked(string fieldId) => _rows.TryGetValue(fieldId, out var row) && row.Value.Text.Length > 0;

    /// <summary>Redraw every value from the model, which is the one truth.</summary>
    public void Refresh(IReadOnlyDictionary<string, string> values)
    {
        foreach (FormField field in _form.Fields)
        {
            // A field that has no row is skipped, not treated as an error.
            if (!_rows.TryGetValue(field.Id, out var row)) continue;
            // A value that is only whitespace counts as empty and shows the placeholder.
            bool has = values is not null && values.TryGetValue(field.Id, out var v) && !string.IsNullOrWhiteSpace(v);
            // A tick box shows a tick or nothing, never the stored "Yes" or "No".
            if (IsConsentBox(field))
            {
                // Only an exact, case-sensitive "Yes" draws the tick.
                row.Value.Text = has && values![field.Id] == "Yes" ? "✓" : "";
                row.Field.BorderBrush = Brushes.Transparent;
                continue;
            }
            row.Value.Text = has ? values![field.Id] : PlaceholderFor(field);
            // The placeholder is dimmed so it cannot be taken for a value the guest typed.
            row.Value.Opacity = has ? 1 : 0.45;
            // Every redraw clears the missing-field outlines; call ShowMissing again afterwards to
            // keep them.
            row.Field.BorderBrush = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Outline every field that is still missing, and put in words which ones they are.
    /// </summary>
    public void ShowMissing(IReadOnlyList<FormField> missing)
    {
        // One missing field reads as: Please fill in "Email". Several read as: Please fill in:
        // Name, Email.
        Problem.Text = missing.Count == 1
            ? "Please fill in \"" + StyledText.Plain(missing[0].Label) + "\"."
            : "Please fill in: " + string.Join(", ", missing.Select(m => StyledText.Plain(m.Label)));
        // An empty list hides the message and, in the loop below, clears every outline.
        Problem.Visibility = missing.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var warn = new SolidColorBrush(Color.FromRgb(255, 120, 110));
        foreach (var (id, row) in _rows)
            row.Field.BorderBrush = missing.Any(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))
                ? warn : Brushes.Transparent;
    }

    public static string PlaceholderFor(FormField field) => field.Kind switch
    {
        FormFieldKind.Choice => field.Options.Count == 0 ? "No options" : "Tap to choose",
        FormFieldKind.YesNo => "Tap for yes or no",
        FormFieldKind.Email => "Tap to type an email",
        FormFieldKind.Phone => "Tap to type a number",
        FormFieldKind.Number => "Tap to type a number",
        _ => "Tap to type",
    };

    private static SolidColorBrush Brush(string hex, Color fallback)
    {
        // A typo in one colour is no reason for the screen to paint nothing.
        try { if (!string.IsNullOrWhiteSpace(hex)) return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.Trim())); }
        catch (Exception) { } // the fallback below
        return new SolidColorBrush(fallback);
    }
}
