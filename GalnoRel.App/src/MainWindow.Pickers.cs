/*
 * Renders a screen's guest form and inline number picker. The form's answers live in _formDraft,
 * which is seeded from the state machine's remembered answers when the form renders, changed by
 * field taps and drawn by FormVisuals after each change. The form's own button submits a
 * case-insensitive copy through the state machine. SubmitFormFromButtonAsync only checks the
 * required fields and remembers the answers. LayoutForm turns the stored region into pixels and
 * runs again on canvas resize. The picker is styled from NumberPickerLook, and its steppers stay
 * enabled only while the value can still move within the offered range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Editor;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.App.Kiosk;

namespace GalnoRel.App;

public partial class MainWindow
{
    private void RenderForm(Screen screen)
    {
        // Everything is cleared first, so a screen without a form keeps no stale draft or visuals.
        FormHost.Child = null; _formDraft.Clear(); _formVisuals = null;
        var form = screen.Form;
        if (form is null || !Shows(screen, "form"))
        {
            FormHost.Visibility = Visibility.Collapsed;
            return;
        }
        // Seeding from the remembered answers shows the guest what they entered before.
        foreach (var (key, value) in _stateMachine.FormAnswers) _formDraft[key] = value;
        _formVisuals = FormVisuals.Build(
            form, _formDraft, field => OnFormFieldTapped(field), () => OnFormSubmitted(form),
            name => AppFonts.Resolve(_profile, name), GuestConsent.VenueOf(_profile));
        FormHost.Child = _formVisuals.Root;
        // A screen without a form region uses the default region for forms.
        _formRegion = screen.FormRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.Form);
        FormHost.Visibility = Visibility.Visible;
        LayoutForm();
    }

    private void OnFormFieldTapped(FormField field)
    {
        // A tap that lands just after a panel closed is logged and ignored.
        if (JustClosedAPanel)
        {
            _eventLogger.Log(_profile.Id, "TapIgnored", $"form field '{field.Id}' - a panel had just closed");
            return;
        }
        _eventLogger.Log(_profile.Id, "FormFieldTapped", field.Id);
        _lastActivityAt = DateTime.UtcNow;   // typing a field IS the guest using it
        switch (field.Kind)
        {
            case FormFieldKind.Choice:
                if (field.Options.Count > 0)
                {
                    // Choice fields cycle through their options. With the options A, B and C and C
                    // chosen, the index (2+1)%3 gives 0, so A. With no answer, or one not in the
                    // list, IndexOf gives -1, so the first option. A field with no options stays
                    // unchanged.
                    var index = _formDraft.TryGetValue(field.Id, out var current) ? field.Options.IndexOf(current) : -1;
                    _formDraft[field.Id] = field.Options[(index + 1) % field.Options.Count];
                }
                break;
            case FormFieldKind.YesNo:
                // Any value other than "Yes", including no answer, becomes "Yes".
                _formDraft[field.Id] = _formDraft.TryGetValue(field.Id, out var currentChecked) && currentChecked == "Yes" ? "No" : "Yes";
                break;
            default:
                var mode = field.Kind == FormFieldKind.Email ? TouchKeyboardMode.Email
                    : field.Kind is FormFieldKind.Number or FormFieldKind.Phone ? TouchKeyboardMode.Numeric
                    : TouchKeyboardMode.Text;
                var entry = GuestKeyboard(field.Label, mode);
                if (field.Kind == FormFieldKind.Phone) entry.WithPhoneCountry(_profile.Messaging.PhoneCountry);
                // The draft only changes when the panel is accepted with a non-null result, and
                // the result is trimmed.
                if (ShowPanel(entry))
                {
                    var entered = entry.Result;
                    if (entered is not null) _formDraft[field.Id] = entered.Trim();
                }
                break;
        }
        // The problem note is hidden after any edit.
        _formVisuals?.Refresh(_formDraft);
        if (_formVisuals is not null) _formVisuals.Problem.Visibility = Visibility.Collapsed;
    }

    /// <summary>Check the form's required fields and remember its answers;
    /// false keeps the guest on the form with the missing fields marked.</summary>
    private Task<bool> SubmitFormFromButtonAsync(CancellationToken ct) => Dispatcher.InvokeAsync(() =>
    {
        // The check runs on the dispatcher thread. It fails when the screen has no form or the
        // form was never rendered.
        var form = _stateMachine.CurrentScreen.Form;
        if (form is null || _formVisuals is null) return false;
        var missing = form.MissingRequired(_formDraft);
        if (missing.Count > 0)
        {
            _formVisuals.ShowMissing(missing);
            return false;
        }
        // A copy is remembered, so later edits to the draft don't change it, and its keys compare
        // case-insensitively.
        var answers = new Dictionary<string, string>(_formDraft, StringComparer.OrdinalIgnoreCase);
        _stateMachine.RememberFormAnswers(answers);
        return true;
    }).Task;

    private async void OnFormSubmitted(GuestForm form)
    {
        if (JustClosedAPanel)
        {
            _eventLogger.Log(_profile.Id, "TapIgnored", "the form's own button - a panel had just closed");
            return;
        }
        _eventLogger.Log(_profile.Id, "FormButtonPressed", "");
        _lastActivityAt = DateTime.UtcNow;   // finishing the form IS the guest using it
        var missing = form.MissingRequired(_formDraft);
        if (missing.Count > 0)
        {
            _formVisuals?.ShowMissing(missing);
            return;
        }
        // Submit is disabled while the submit is awaited, so a second press cannot start another
        // submit.
        var visuals = _formVisuals;
        if (visuals is not null) visuals.Submit.IsEnabled = false;
        var screen = _stateMachine.CurrentScreen;
        var answers = new Dictionary<string, string>(_formDraft, StringComparer.OrdinalIgnoreCase);
        await GuardedAsync(() => _stateMachine.SubmitFormAsync(answers), "Guest form");
        // Submit is re-enabled only if the same screen and the same visuals are still current
        // after the await.
        if (visuals is not null && ReferenceEquals(_stateMachine.CurrentScreen, screen) && ReferenceEquals(_formVisuals, visuals))
            visuals.Submit.IsEnabled = true;
    }

    /// <summary>Place the form at its region (called after rendering and on resize).</summary>
    private void LayoutForm()
    {
        var width = FormCanvas.ActualWidth;
        var height = FormCanvas.ActualHeight;
        // A hidden form is not laid out.
        if (width <= 0 || height <= 0 || FormHost.Visibility != Visibility.Visible) return;
        Canvas.SetLeft(FormHost, _formRegion.X * width);
        Canvas.SetTop(FormHost, _formRegion.Y * height);
        FormHost.Width = _formRegion.Width * width;
        FormHost.Height = _formRegion.Height * height;
    }

    private void FormCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutForm();

    /// <summary>The screen's own number picker, styled from the screen's
    /// NumberPickerLook, its title and subtitle from the screen's prompt.</summary>
    private void RenderInlinePicker(Screen screen)
    {
        var prompt = screen.NumberPicker;
        if (prompt is null || !Shows(screen, "numberpicker"))
        {
            InlinePicker.Visibility = Visibility.Collapsed;
            return;
        }
        var look = NumberPickerLook.For(screen, _profile.LookAndFeel);
        // Each colour has a fixed fallback hex that is used when the look's value gives no brush.
        InlinePicker.Background = BrushFromHex(look.PanelBackground, "#FF232936");
        InlinePicker.BorderBrush = BrushFromHex(look.BorderColor, "#3A4256");
        InlinePicker.BorderThickness = new Thickness(Math.Max(0, look.BorderThickness));
        InlinePicker.CornerRadius = new CornerRadius(Math.Max(0, look.CornerRadius));
        // Every rendered text uses the look's one font.
        var font = FontFamilyOrDefault(look.Font);
        foreach (var styled in new[] { InlinePickerTitle, InlinePickerSubtitle, InlinePickerValue })
            styled.FontFamily = font;
        StyledInlines.SetStyled(InlinePickerTitle, prompt.TitleOrDefault());
        InlinePickerTitle.Foreground = BrushFromHex(look.TitleColor, "#FFFFFF");
        InlinePickerTitle.FontSize = Math.Max(10, look.TitleFontSize);
        StyledInlines.SetStyled(InlinePickerSubtitle, prompt.Subtitle);
        InlinePickerSubtitle.Foreground = BrushFromHex(look.SubtitleColor, "#C7CCDA");
        InlinePickerSubtitle.FontSize = Math.Max(8, look.SubtitleFontSize);
        InlinePickerSubtitle.Visibility = string.IsNullOrWhiteSpace(prompt.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        InlinePickerValue.Foreground = BrushFromHex(look.NumberColor, "#FFFFFF");
        InlinePickerValue.FontSize = Math.Max(16, look.NumberFontSize);
        // The steppers are at least 48 wide and high.
        var stepSize = Math.Max(48, look.StepSize);
        foreach (var step in new[] { InlinePickerMinus, InlinePickerPlus })
        {
            step.FontFamily = font;
            step.Width = stepSize;
            step.Height = stepSize;
            step.Background = BrushFromHex(look.StepBackground, "#FFFFFF");
            step.Foreground = BrushFromHex(look.StepTextColor, "#1E2330");
        }
        // The backdrop stays hidden unless its image loads.
        InlinePickerBackdrop.Visibility = Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(look.BackgroundImage))
        {
            try { InlinePickerBackdrop.Source = LoadImage(ProfileLoader.ResolveAsset(_profile, look.BackgroundImage)); InlinePickerBackdrop.Visibility = Visibility.Visible; }
            catch (Exception) { /* a missing image just renders plain */ }
        }
        // An earlier answer is shown again; otherwise the picker starts at the
        // offered default.
        ShowInlinePickerValue(_stateMachine.ChosenNumber ?? prompt.SafeStart());
        InlinePicker.Visibility = Visibility.Visible;
        LayoutInlinePicker();
    }

    /// <summary>Show a value in the inline picker and refresh which of its
    /// steppers can still move.</summary>
    private void ShowInlinePickerValue(int value)
    {
        var prompt = _stateMachine.CurrentScreen.NumberPicker;
        // With no picker on the current screen, nothing changes.
        if (prompt is null) return;
        // For example, with an offered minimum of 1 and a highest offer of 8, the value 1 disables
        // minus and enables plus, and 8 does the opposite.
        var offered = _stateMachine.AsOffered(prompt);
        InlinePickerValue.Text = value.ToString();
        InlinePickerMinus.IsEnabled = value > offered.SafeRange().Min;
        InlinePickerPlus.IsEnabled = value < offered.HighestOffered();
    }
}
