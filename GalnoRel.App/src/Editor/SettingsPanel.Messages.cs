/*
 * Builds three cards of the profile settings panel: the guest message texts with a live preview,
 * where the monitor page's Bypass payment leads from the idle screen, and the discount codes with
 * their use counts on this booth. Each message field writes straight into the profile's messaging
 * settings and then calls UpdateMessagePreviews, which reads the preview text blocks and
 * sampleLink that BuildMessagesCard sets up first. The repost checkbox fields hand every change to
 * one RepostCheckboxEditor. Fields that sit under a checkbox are added only if that checkbox was
 * already on when the card was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// The settings for one profile, as cards of fields.
/// </summary>
public partial class SettingsPanel : UserControl
{
    /// <summary>
    /// The preview widgets and sampleLink are created before any field is added, because every
    /// message field's change handler redraws the preview through them.
    /// </summary>
    private void BuildMessagesCard()
    {
        var messaging = _profile.Messaging;
        var card = AddCard("Messages", "What the text and email say. {link} is the guest's gallery link. The rest is sent exactly as written.");
        // A preview next to the fields: the fields left, what the guest receives right.
        var both = new Grid();
        // The columns are 3*, a fixed 24 px gap and 2*. At 524 px, the gap takes 24 and the other
        // 500 split 300 to 200, but the preview column never drops below 260.
        both.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        both.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        both.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 260 });
        card.Children.Add(both);
        var left = new StackPanel();
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 12, 0, 0) };
        // The left panel keeps the default column 0. Only the preview needs placing, in column 2
        // past the gap.
        Grid.SetColumn(right, 2);
        both.Children.Add(left);
        both.Children.Add(right);

        // A small screenshot of the text message in a phone frame, and the email below it.
        bubbleText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28))
        };
        // A phone-like frame: a muted header strip above a speech bubble whose text is bubbleText.
        var frame = new Border
        {
            Width = 230,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.White,
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Sidebar"),
            BorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(22),
            Child = Rounded.Clip(new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
                        Padding = new Thickness(8, 5, 8, 5),
                        Child = new TextBlock
                        {
                            Text = "Text message · just now",
                            FontSize = 10,
                            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    },
                    new Border
                    {
                        Margin = new Thickness(12, 12, 28, 14),
                        Background = (Brush)ThemeResources.Res(this, "Brush.AccentSoft"),
                        CornerRadius = new CornerRadius(12, 12, 12, 3),
                        Padding = new Thickness(10, 8, 10, 8),
                        Child = bubbleText
                    }
                }
            }, 16)
        };
        // subjectText and messageText are filled by the preview refresh, not here.
        subjectText = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        messageText = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint"), Margin = new Thickness(0, 4, 0, 0) };
        // The sender line is the only part of the mail mock-up that the refresh leaves alone.
        var inbox = new TextBlock { FontSize = 10.5, Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted") };
        var mail = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Background = Brushes.White,
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 12),
            Child = new StackPanel
            {
                Children =
                {
                    inbox,
                    subjectText,
                    messageText,
                    new Border
                    {
                        Margin = new Thickness(0, 10, 0, 0),
                        Background = new SolidColorBrush(Color.FromRgb(0x1f, 0x9f, 0xca)),
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(16, 6, 16, 6),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock { Text = "View & download", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center }
                    }
                }
            }
        };
        right.Children.Add(new TextBlock { Text = "As the guest sees it", Style = (Style)ThemeResources.Res(this, "Text.FieldLabel"), Margin = new Thickness(0, 0, 0, 8) });
        right.Children.Add(frame);
        right.Children.Add(mail);

        // A fixed sample link for the previews. It must be set before the first refresh, because
        // each refresh passes it to a new MessagingPreview.
        sampleLink = "booth.example/DTT5J8HR";
        // A missing Email channel, or one without a FromAddress setting, gives an empty string,
        // and an empty or blank address shows as "your booth".
        var from = FindChannel("Email")?.Settings.GetValueOrDefault("FromAddress") ?? "";
        inbox.Text = "From " + (string.IsNullOrWhiteSpace(from) ? "your booth" : from);
        // Draws the preview once from the stored texts before the user has edited anything.
        UpdateMessagePreviews();
        // The combo shows labels, but the profile stores the ISO code. A label that
        // CountryCodes.FromLabel can't match is stored as an empty string.
        AddComboField(left, "Country code for phone numbers",
            CountryCodes.All.Select(c => c.Label).ToArray(),
            CountryCodes.Find(messaging.PhoneCountry).Label,
            v => { messaging.PhoneCountry = CountryCodes.FromLabel(v)?.Iso ?? ""; },
            "The code the phone keyboard starts on. Guests can pick another on the keyboard. Numbers are texted in full international form, like +15615550123.");
        // Each change stores the new text and redraws the bubble at once.
        AddTextField(left, "Text message", messaging.SmsMessage, v => { messaging.SmsMessage = v; UpdateMessagePreviews(); },
            "Put {link} where the gallery link should go. If you leave it out, the link is added at the end.", wide: true);
        // Email: the subject and the styled message. The link and a preview are added below
        // the message, so the message itself needs no {link}.
        AddTextField(left, "Email subject", messaging.EmailSubject, v => { messaging.EmailSubject = v; UpdateMessagePreviews(); }, wide: true);
        // The email message also redraws the preview after each change, so subject and line stay
        // in step with the fields.
        AddStyledTextField(left, "Email message", messaging.EmailMessage, v => { messaging.EmailMessage = v; UpdateMessagePreviews(); },
            "The line above the \"View & download\" button. The link and a preview are added below it, so {link} is not needed.", "#FFFFFF", "#17202A");
        // A chip that only shows the {link} token and its tooltip. It has no click handler.
        var tokens = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        tokens.Children.Add(new Border
        {
            Style = (Style)ThemeResources.Res(this, "Badge"),
            Margin = new Thickness(0, 0, 6, 6),
            ToolTip = "The guest's gallery link",
            Child = new TextBlock { Text = "{link}", Style = (Style)ThemeResources.Res(this, "Text.Mono"), Foreground = (Brush)ThemeResources.Res(this, "Brush.TextPrimary") }
        });
        left.Children.Add(tokens);

        // The notice on the kiosk screen the guest types their details on.
        AddCheckField(left, "Show a notice when a guest types their details", messaging.GuestNoticeEnabled, v => messaging.GuestNoticeEnabled = v,
            "One line on the keyboard saying what they agree to. Most privacy and texting rules require it.");
        // Toggling the checkbox above only sets the flag. The notice text field is added here only
        // if the notice was on when the card was built.
        if (messaging.GuestNoticeEnabled)
        {
            AddStyledTextField(left, "Notice text", messaging.GuestNotice, v => messaging.GuestNotice = v,
                "Say what is sent, who holds the photos, and that the number or email is not reused. Mention AI or cloud storage if you use them.");
        }
        // The repost fields go into the same left column, below the notice.
        BuildRepostFields(left, messaging);
    }

    // The previews beside the message fields: the text bubble, the email's subject and its
    // line, and the sample link they show.
    private TextBlock bubbleText, subjectText, messageText;
    /// <summary>
    /// Set once in BuildMessagesCard and read by every preview refresh.
    /// </summary>
    private string sampleLink;

    /// <summary>Redraws the previews from the messages as they stand.</summary>
    private void UpdateMessagePreviews() =>
        new MessagingPreview(this, _profile.Messaging, sampleLink, bubbleText, subjectText, messageText).Refresh();

    /// <summary>The delivery channel of a provider ("Sms", "Email", "Qr"), or null when the booth has none.</summary>
    private ProviderConfig? FindChannel(string provider) =>
        _profile.DeliveryChannels.FirstOrDefault(c => string.Equals(c.Provider, provider, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The checkbox on the phone keyboard that asks whether the photos may be reposted: its
    /// words, picture, sizes and colours, and a preview on the keyboard itself.
    /// </summary>
    private void BuildRepostFields(Panel body, MessagingSettings messaging)
    {
        // A booth without one gets it stored the moment it is switched on.
        var repost = messaging.Repost ?? new RepostCheckbox();
        // The order matters: index 1 stands for RepostPlacement.Bottom when the combo is filled,
        // and the editor gets this same array.
        string[] positions = { "Above the number", "Below the number" };
        // Stays collapsed until TryShowImage or the editor shows a picture in it.
        var thumb = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 8, 0) };
        // Every field below hands its new value to this one editor, which also holds the messaging
        // settings and the thumbnail.
        var editor = new RepostCheckboxEditor(this, repost, messaging, positions, thumb);
        AddCheckField(body, "Show a repost checkbox when a guest types their number", repost.Enabled, v =>
        {
            // Assigning on every toggle stores a freshly made checkbox the first time it is
            // switched on. Until then, messaging.Repost can stay null.
            messaging.Repost = repost;
            editor.SetEnabled(v);
        }, "A checkbox on the phone and email keyboard. The answer is kept with the session's form answers.");
        // As with the notice, the detail fields exist only if repost was enabled when the panel
        // was built.
        if (!repost.Enabled) return;
        AddStyledTextField(body, "Repost checkbox text", repost.Label, editor.SetLabel);
        var grid = AddGrid(body);
        // Bottom selects "Below the number". Any other placement selects "Above the number".
        AddComboField(grid, "Repost checkbox position", positions, repost.Placement == RepostPlacement.Bottom ? positions[1] : positions[0], editor.SetPlacement);
        AddIntField(grid, "Repost text size", repost.TextSize, editor.SetTextSize, unit: "px");
        AddIntField(grid, "Repost picture size", repost.ImageSize, editor.SetImageSize, unit: "px");
        AddColorField(grid, "Repost text color", repost.TextColor, editor.SetTextColor, "Empty for the keyboard's own.");
        AddColorField(grid, "Checkbox color", repost.CheckColor, editor.SetCheckColor, "Empty for green.");
        AddLabel(body, "Repost picture");
        // Loads the stored picture into the thumbnail, if there is one.
        TryShowImage(thumb, repost.Image);
        var choose = new Button { Content = "Choose…", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        var clear = new Button { Content = "Clear", Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
        choose.Click += editor.ChooseImage;
        clear.Click += editor.ClearImage;
        // The thumbnail and its two buttons share one row across the full width.
        Place(body, new StackPanel { Orientation = Orientation.Horizontal, Children = { thumb, choose, clear } }, fullWidth: true);
        // Opens the editor's preview of the checkbox on the keyboard.
        var preview = new Button { Content = "Preview on the keyboard", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        preview.Click += editor.Preview;
        Place(body, preview, fullWidth: true);
    }

    // Where the monitor page's Bypass payment takes the guest when it is sent while the
    // booth is idle.
    private void BuildBypassPayment()
    {
        // Edits write straight into the profile's payment options.
        var pay = _profile.PaymentOptions;
        var card = AddCard("Bypass payment", "The monitor page's Bypass payment lets a guest through free. At the payment screen they go on at once. Sent while the booth is idle, it skips ahead.");
        var g = AddGrid(card);
        // A null target shows as the empty choice, and picking the empty choice stores null again.
        // The empty label says this means the screen after payment.
        AddScreenField(g, "Bypass from the idle screen goes to", pay.BypassScreenId ?? "",
            v => pay.BypassScreenId = v.Length == 0 ? null : v,
            "Pick a screen before payment, like choosing a filter, to let the guest choose first. Their payment then goes through free.",
            emptyLabel: "(the screen after payment)");
    }

    // Codes a guest can type on an Ask for a discount code step. The codes live in the profile.
    private void BuildDiscountCodes()
    {
        // The card's own settings live in the profile's payment options.
        var payment = _profile.PaymentOptions;
        var card = AddCard("Discount codes", "Codes a guest types on an \"Ask for a discount code\" step. A payment takes the code off its price when it accepts codes from that screen.");
        var g = AddGrid(card);
        AddCheckField(g, "Accept discount codes", payment.DiscountCodesEnabled, v =>
        {
            payment.DiscountCodesEnabled = v;
            // The category is rebuilt after the toggle, so the rest of this card appears or
            // disappears with it.
            RefreshCurrentCategory();
        }, "Guests can type a code on an \"Ask for a discount code\" step. With the control panel active, the monitor page lists the codes and can change them. Anyone with the monitor link can see them.");
        // With codes off, only the switch is shown.
        if (!payment.DiscountCodesEnabled)
        {
            return;
        }
        AddCheckField(g, "Show a message when a code is accepted", payment.ShowDiscountAccepted, v => payment.ShowDiscountAccepted = v,
            "A short notice on the booth after a valid code. An invalid code always says so.");
        // The hint explains the {discount} and {discount_code} placeholders.
        AddStyledTextField(g, "Accepted message", payment.DiscountAcceptedMessage, v => payment.DiscountAcceptedMessage = v,
            "{discount} is what comes off, like 20% off or $2.00 off. {discount_code} is the code. Both also work in any screen text.");
        // Column captions, then a row per code.
        var header = new Grid { Margin = new Thickness(0, 10, 0, 2) };
        // Fixed pixel widths for the four header columns, one per caption below.
        foreach (double width in new[] { 160, 96, 130, 60 })
        {
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }
        // The fourth caption is blank, so its 60 px column has no heading.
        string[] captions = { "Code (case does not matter)", "Takes off", "How much", "" };
        for (var c = 0; c < captions.Length; c++)
        {
            var label = new TextBlock { Text = captions[c], Style = (Style)ThemeResources.Res(this, "Text.Hint"), FontWeight = FontWeights.SemiBold };
            Grid.SetColumn(label, c);
            header.Children.Add(label);
        }
        card.Children.Add(header);
        // One DiscountUses, read from its default path, is shared by every row so each row can
        // show its counts.
        var uses = new DiscountUses(DiscountUses.DefaultPath);
        var list = new StackPanel();
        // Loops over a copy of the list, so the profile's list can change while the rows are being
        // built.
        foreach (var code in payment.DiscountCodes.ToList())
        {
            list.Children.Add(DiscountRow(code, payment, list, uses));
        }
        card.Children.Add(list);
        var add = new Button { Content = "Add code", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) =>
        {
            // A new code starts blank, enabled and at 10% off. It is added to the profile and to
            // the screen together, and ProfileEdited is raised so the change is noticed.
            var code = new DiscountCode { Code = "", Percent = 10, Enabled = true };
            payment.DiscountCodes.Add(code);
            list.Children.Add(DiscountRow(code, payment, list, uses));
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        card.Children.Add(add);
        // Tells the user which characters a code may contain and what 100% off does.
        AddHint(card, "Letters and digits only. 100% off makes the session free and skips the card reader.");
        AddHint(card, "A code that has expired or used up its uses is turned away on the booth with a message. A use counts when a session with the code goes ahead: its payment went through, or the code made it free, and a photo was taken. Uses are counted on each booth separately.");
    }

    // How much of a code has been used on this booth, with its end when it has one.
    private string UsedText(DiscountCode code, DiscountUses uses)
    {
        // Counts are kept per profile id and code text, so editing a code's text reads a different
        // count.
        var counted = uses.Of(_profile.Id, code.Code);
        // With MaxUses 5 and 2 uses, this gives "Used 2 / 5". With no maximum, 0 uses gives "Not
        // used yet" and 3 uses gives "Used 3".
        var text = code.MaxUses is { } max ? $"Used {counted.Used} / {max}" : counted.Used == 0 ? "Not used yet" : $"Used {counted.Used}";
        if (code.LastsDays is { } days)
        {
            // The end is the first use, in local time, plus LastsDays, shown as month, day, hour,
            // minute and AM/PM. Before the first use, the text says the days have not started.
            text += counted.FirstUsedUtc is { } first ? $", ends {first.ToLocalTime().AddDays(days):MMM d h:mm tt}" : ", its days start at the first use";
        }
        return text;
    }
}
