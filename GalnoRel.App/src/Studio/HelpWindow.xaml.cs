/*
 * Collects a support report in a window and either sends it through SupportSender or puts its
 * plain text on the clipboard. The constructor fills the kind list, gathers diagnostics once and
 * warns at the start when no destination is configured. Submit_Click checks the message and reply
 * address, builds the report from the current controls plus the stored diagnostics, then sends it
 * asynchronously while the inputs are disabled. A failed send or a missing configuration falls
 * back to the clipboard and reveals the copy button. The _sending field holds a token source only
 * while a send is awaited, so closing the window can cancel it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core.Models;
using GalnoRel.Core.Support;
using GalnoRel.Delivery;

namespace GalnoRel.App.Studio;

/// <summary>
/// The help and feedback window: lets a customer write a report and send it,
/// with diagnostics about their station attached.
/// </summary>
public partial class HelpWindow : Window
{
    private readonly Profile _profile;
    private readonly SupportSettings _settings;
    /// <summary>
    /// Non-null only during a send. The finally block in Submit_Click disposes and clears it, and
    /// the Closed handler cancels through it.
    /// </summary>
    private CancellationTokenSource? _sending;
    /// <summary>
    /// Starts empty so BuildReport never sees null. The constructor replaces it once through
    /// BuildDiagnostics.
    /// </summary>
    private IReadOnlyList<SupportFact> _diagnostics = Array.Empty<SupportFact>();

    public HelpWindow(Profile profile)
    {
        InitializeComponent();
        _profile = profile;
        _settings = SupportSettings.Load(AppContext.BaseDirectory);

        foreach (SupportReportKind kind in SupportReport.AllKinds)
        {
            KindCombo.Items.Add(new ComboBoxItem { Content = SupportReport.NameOf(kind), Tag = kind });
        }
        // Selects the first kind so the user does not have to pick one before sending.
        KindCombo.SelectedIndex = 0;

        BuildDiagnostics();

        // Warns before anything is written, so the clipboard fallback in Submit_Click comes as no
        // surprise.
        if (!_settings.IsConfigured)
        {
            ShowResult(
                "This copy of GalnoRel has nowhere to send reports. Write your report and press " +
                "Submit. It goes on the clipboard for you to paste into an email.", problem: true);
        }

        Loaded += (_, _) => MessageBox.Focus();
        Closed += (_, _) => { _sending?.Cancel(); };
    }

    /// <summary>
    /// One line per thing. They are gathered here so that the window knows what
    /// the customer is being shown before anything is sent.
    /// </summary>
    private void BuildDiagnostics()
    {
        // Gathered once and reused by BuildReport, so the rows shown match the facts sent.
        _diagnostics = SupportDiagnostics.Gather(_profile);
        foreach (SupportFact fact in _diagnostics)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Names take a fixed 150-unit column. Values fill the remaining width and wrap.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var name = new TextBlock
            {
                Text = fact.Name,
                Style = (Style)FindResource("Text.Hint"),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var value = new TextBlock
            {
                Text = fact.Value,
                Style = (Style)FindResource("Text.Hint"),
                Margin = new Thickness(8, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Brush.TextPrimary"),
            };
            // The name block needs no SetColumn call because it stays in the default column 0.
            Grid.SetColumn(value, 1);
            row.Children.Add(name);
            row.Children.Add(value);
            DiagnosticsList.Children.Add(row);
        }
    }

    /// <summary>What the customer sees being sent. Exactly what would be sent.</summary>
    private SupportReport BuildReport() => new()
    {
        Kind = KindCombo.SelectedItem is ComboBoxItem { Tag: SupportReportKind kind }
            ? kind
            : SupportReportKind.Question,
        Message = MessageBox.Text,
        ReplyTo = ReplyToBox.Text,
        Diagnostics = _diagnostics,
        WhenLocal = DateTime.Now,
    };

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // A message of only spaces counts as empty.
        if (MessageBox.Text.Trim().Length == 0)
        {
            ShowResult("Write your message first.", problem: true);
            MessageBox.Focus();
            return;
        }

        // The wording depends on whether the box is blank or just malformed.
        if (!SupportReport.LooksLikeAnEmailAddress(ReplyToBox.Text))
        {
            ShowResult(
                ReplyToBox.Text.Trim().Length == 0
                    ? "Enter your email address so we can reply."
                    : "That does not look like an email address. Check it before sending.",
                problem: true);
            ReplyToBox.Focus();
            ReplyToBox.SelectAll();
            return;
        }

        // Built only after both checks pass. The same report object feeds either the send or the
        // clipboard fallback.
        SupportReport report = BuildReport();

        if (!_settings.IsConfigured)
        {
            CopyToClipboard(
                report,
                "Nothing was sent. This copy of GalnoRel has nowhere to send reports. " +
                "The whole report is on your clipboard. Paste it into an email.");
            return;
        }

        SetBusy(true);
        ShowResult("Sending...", problem: false);
        _sending = new CancellationTokenSource();
        SupportSendResult result;
        // The finally block re-enables the inputs and drops the token source even if SendAsync
        // throws. The exception still leaves this handler after that cleanup.
        try
        {
            result = await SupportSender.SendAsync(report, _settings, _sending.Token);
        }
        finally
        {
            _sending.Dispose();
            _sending = null;
            SetBusy(false);
        }

        // This must run after the finally block, because SetBusy(false) has just re-enabled
        // Submit. Disabling it here stops a second send of the same report.
        if (result.Sent)
        {
            ShowResult("Sent. You will get a reply at the email address you gave.", problem: false);
            SubmitButton.IsEnabled = false;
            CancelButton.Content = "Close";
        }
        else
        {
            // Submit stays enabled so the user can retry. The problem text from the result leads
            // the clipboard instructions.
            CopyToClipboard(
                report,
                result.Problem + " The whole report is on your clipboard. " +
                "Paste it into an email to support, or press Submit to try again.");
        }
    }

    /// <summary>
    /// Nothing goes anywhere silently: when the network path is not there, the
    /// customer still has a complete report to paste by other means.
    /// </summary>
    private void CopyToClipboard(SupportReport report, string message)
    {
        try
        {
            Clipboard.SetText(report.ToPlainText());
            ShowResult(message, problem: true);
            // Revealed only after a fallback, so the user can copy the report again if the
            // clipboard is overwritten.
            CopyButton.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            ShowResult(
                "The report could not be sent or copied to the clipboard (" +
                exception.Message + "). Select your message and copy it before closing this window.",
                problem: true);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Rebuilds the report from the current controls, so edits made after a failed send are
            // included.
            Clipboard.SetText(BuildReport().ToPlainText());
            ShowResult("Copied. Paste it into an email to support.", problem: false);
        }
        catch (Exception exception)
        {
            ShowResult("Could not copy the report: " + exception.Message, problem: true);
        }
    }

    /// <summary>
    /// Locks the inputs so the report cannot change mid-send. Cancel stays usable, and closing the
    /// window cancels the send.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SubmitButton.IsEnabled = !busy;
        SubmitButton.Content = busy ? "Sending..." : "Submit";
        KindCombo.IsEnabled = !busy;
        MessageBox.IsEnabled = !busy;
        ReplyToBox.IsEnabled = !busy;
    }

    private void ShowResult(string text, bool problem)
    {
        ResultText.Text = text;
        ResultText.Visibility = Visibility.Visible;
        ResultText.Foreground = (Brush)FindResource(problem ? "Brush.Danger" : "Brush.TextSecondary");
    }

    /// <summary>
    /// Closing raises Closed, which cancels any send still in progress.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
