/*
 * Builds the Cloud, AI and Monitoring pages of the settings panel from the open profile. Each
 * Build method reads one section of `_profile`, works out the status line and step ticks for the
 * page header, then adds cards whose field setters write straight back into that section. Edits
 * that change what other parts of the page show call `RefreshCurrentCategory` after they write.
 * Each test button makes a client from the settings as currently typed and disables itself while
 * the check runs. It then writes a coloured verdict beside itself, and the first cloud or AI
 * success sets `_cloudTestPassed` or `_aiTestPassed` so the header's Test step shows as done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Delivery.S3;
using GalnoRel.Delivery.Ntfy;

namespace GalnoRel.App.Editor;

/// Settings' Cloud, AI and Monitoring categories.
public partial class SettingsPanel
{
    /// <summary>
    /// Lays out the cloud page top to bottom: status card, on/off header, the R2 credential form
    /// with its test, what to upload, and how long to keep it. Every value is read from and written
    /// to `_profile.Cloud`, captured once as `c`.
    /// </summary>
    private void BuildCloud()
    {
        var c = _profile.Cloud;
        // True only when all four of account, bucket, key ID and secret hold non-blank text. The
        // Enabled switch plays no part, so the header can say "Off, keys are in" for a booth that
        // is configured but switched off.
        bool keysIn = !string.IsNullOrWhiteSpace(c.AccountId) && !string.IsNullOrWhiteSpace(c.Bucket)
            && !string.IsNullOrWhiteSpace(c.AccessKeyId) && !string.IsNullOrWhiteSpace(c.SecretAccessKey);

        AddCloudStatusCard();
        var setup = AddCard("Cloud photos",
            "Sends each session to your own Cloudflare storage, so photo links keep working and you can watch the booth from your phone. One free Cloudflare account, no subscription.");
        // Status follows Enabled first, then HasConnection. For example, Enabled true with
        // HasConnection false gives "On, but not connected" in the warning colour. The account
        // step is ticked when an account ID is typed even if the other keys are missing, and the
        // Test step reflects `_cloudTestPassed`, which only a successful test in this panel sets.
        AddConnectionHeader(setup,
            !c.Enabled ? (keysIn ? "Off, keys are in" : "Off")
            : c.HasConnection ? "On" : "On, but not connected",
            !c.Enabled ? "Brush.BorderStrong" : c.HasConnection ? "Brush.Success" : "Brush.Warning",
            new[] { "Photo links that last", "Monitor page", "Microsite", "Whole-event gallery" },
            new[] { ("Cloudflare account", keysIn || !string.IsNullOrWhiteSpace(c.AccountId)), ("R2 bucket", !string.IsNullOrWhiteSpace(c.Bucket)),
                    ("Token and keys", keysIn), ("Test", _cloudTestPassed), ("Switch on", c.Enabled) },
            "About ten minutes the first time, mostly on Cloudflare's site. Cloudflare asks for a card to enable R2. 10 GB stays free.");
        // The refresh is needed because the header status and the Switch on tick both read
        // Enabled.
        AddCheckField(setup, "Send photos and status to the cloud", c.Enabled, v => { c.Enabled = v; RefreshCurrentCategory(); },
            "Uploads to the bucket below. Off: nothing leaves the booth.");
        AddHideKeysToggle(setup);
        AddCopyFromProfile(setup, new[] { "cloud" }, "cloud storage");

        var setupGuide = AddCard("Cloudflare R2 storage", "10 GB is free and guests opening their photos costs nothing. The steps below say where each value is on Cloudflare's site.");
        AddSiteLink(setupGuide, "https://dash.cloudflare.com/?to=/:account/r2");
        AddGuideButton(setupGuide, "r2");
        AddR2FindSteps(setupGuide, !keysIn);
        var setupForm = AddGrid(setupGuide);
        // Whitespace is trimmed on every write, so a key pasted with a trailing space or newline
        // is stored without it. The secret field is the one field here that keeps its value
        // exactly as typed.
        AddTextField(setupForm, "Account ID", c.AccountId, v => c.AccountId = v.Trim(),
            "Where to find it: dash.cloudflare.com, then R2 Object Storage in the left menu. It is on the right of the R2 overview page under Account details: 32 letters and digits. It is also the part before \".r2.cloudflarestorage.com\" in the S3 endpoint shown after you create a token.", wide: true);
        AddTextField(setupForm, "Bucket name", c.Bucket, v => c.Bucket = v.Trim(),
            "Exactly as it appears in the R2 bucket list (like galnorel-photos). Photos are written under s/<code>/ inside it.");
        AddTextField(setupForm, "Access Key ID", c.AccessKeyId, v => c.AccessKeyId = v.Trim(),
            "Where to find it: on the R2 overview page press Manage API tokens (sometimes under an API menu), then Create API token. Give it Object Read & Write, apply it to your booth's bucket only, leave the expiry at Forever, and press Create. The next page lists the Access Key ID, a 32-character code. Do not use the \"Token value\" at the top of that page. That is for Cloudflare's own API, not storage.");
        AddSecretField(setupForm, "Secret Access Key", c.SecretAccessKey, v => c.SecretAccessKey = v,
            "Where to find it: on the same page as the Access Key ID, right after you create the API token. A 64-character code. Cloudflare shows it only once, so copy it before leaving the page. If you missed it, delete the token and create a new one. It is stripped out when you export the profile.");
        AddTextField(setupForm, "Public address", c.PublicBaseUrl, v => c.PublicBaseUrl = v.Trim(),
            "A custom domain on Cloudflare, or the bucket's r2.dev address for trying it out. Without one, uploads still happen but guests get no link.", wide: true);
        // Surrounding spaces are trimmed before slashes, so " /nsu/{code}/ " is stored as
        // "nsu/{code}". A slash hidden behind a space would survive if the order were reversed.
        AddTextField(AddGrid(AddAdvanced(setupGuide)), "Guest link", c.LinkPattern, v => c.LinkPattern = v.Trim().Trim('/'),
            "What comes after the public address, with {code} where the session code goes. \"{code}\" gives link.example/5WX9RVAN and \"nsu/{code}\" gives link.example/nsu/5WX9RVAN. Leave it empty for the full link.", wide: true, 0, null, false);

        var (testButton, testResult) = AddTestRow(setupGuide, "Test connection");
        // Uses the settings as they stand at the moment of the click, not as they were when the
        // page was built. A typed change is therefore tested without saving first.
        testButton.Click += async (_, _) =>
        {
            R2Storage? storage;
            // Building the client can throw on malformed settings. That case is reported in the
            // danger colour and returns before the button is disabled, so the button never stays
            // greyed out.
            try { storage = R2Storage.FromSettings(c); }
            catch (Exception ex) { testResult.Text = "Could not connect: " + ex.Message; testResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"); return; }
            // A null client is treated as incomplete settings and reported as a warning rather
            // than a failure.
            if (storage is null) { testResult.Text = "Fill in the account, bucket, key and secret first."; testResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText"); return; }
            // Disabling the button blocks a second overlapping check. The finally block turns it
            // back on whether the check succeeds, fails or throws.
            testButton.IsEnabled = false;
            testResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary");
            testResult.Text = "Checking…";
            try
            {
                var result = await storage.CheckAsync();
                // A failed result with no message falls back to a generic line.
                testResult.Text = result.Ok ? "Connected. The bucket is reachable and writable." : result.Message ?? "Could not connect.";
                testResult.Foreground = (Brush)ThemeResources.Res(this, result.Ok ? "Brush.Accent" : "Brush.Danger");
                // The flag is only ever set here, never cleared, so a later failed test leaves the
                // step ticked. The refresh runs only on the first pass, which avoids rebuilding
                // the page after every repeated success.
                if (result.Ok && !_cloudTestPassed) { _cloudTestPassed = true; RefreshCurrentCategory(); }
            }
            catch (Exception ex)
            {
                testResult.Text = "Could not connect: " + ex.Message;
                testResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
            }
            finally { testButton.IsEnabled = true; }
        };
        AddHint(setupGuide, "Uploads and reads back one small file. Nothing else is uploaded until \"Send photos and status to the cloud\" is on.");

        var choices = AddCard("What to send", "Fewer things cost less to store and reach the guest faster. Unchecked items are never uploaded.");
        // Two columns, so the card reads as the six things it sends instead of a wall.
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 0) };
        choices.Children.Add(grid);
        // Strip, photos and animation refresh the page because the per-session size estimate below
        // is worked out from these switches. Status, answers and gallery do not feed any text on
        // this page, so they only write.
        AddCheckField(grid, "The photo strip", c.UploadStrip, v => { c.UploadStrip = v; RefreshCurrentCategory(); }, "The finished strip most guests want.");
        AddCheckField(grid, "The individual photos", c.UploadPhotos, v => { c.UploadPhotos = v; RefreshCurrentCategory(); }, "Each frame on its own. The biggest part of what a session stores.");
        AddCheckField(grid, "The GIF or boomerang", c.UploadAnimation, v => { c.UploadAnimation = v; RefreshCurrentCategory(); }, "When the session made one. A video session's clip always uploads, about 3 MB for 10 seconds at 720p.");
        AddCheckField(grid, "The booth's live status (for monitoring)", c.UploadStatus, v => c.UploadStatus = v, "A small file the monitor page reads: current screen, camera, printer, paper left. Costs almost nothing.");
        AddCheckField(grid, "Form answers", c.UploadAnswers, v => c.UploadAnswers = v, "What guests typed on the booth's form.");
        AddCheckField(grid, "Keep a whole-event gallery", c.EventGallery, v => c.EventGallery = v, "Keeps an index so an event's photos can be shown together at a second link.");
        // Refreshing adds or removes the masking option and the warning below, which appear only
        // while this is on.
        AddCheckField(choices, "Guests' phone numbers and emails", c.UploadContacts, v => { c.UploadContacts = v; RefreshCurrentCategory(); },
            "Stores the number or email a guest typed. Stored contact details are personal data in your possession.");
        // The masking switch keeps its stored value while hidden, so switching contacts back on
        // brings back the earlier masking choice.
        if (c.UploadContacts)
        {
            AddCheckField(choices, "Store them masked (recommended)", c.MaskContacts, v => c.MaskContacts = v,
                "Keeps only the last four digits (•••-•••-1234) or the first letter of an email.");
            AddNotice(choices, "Warning", "Stored contact details are personal data", "Any marketing use is governed by anti-spam law. Keep them masked unless you need them in full, and do not reuse them without consent.");
        }

        var keep = AddCard("Keep and upload", "The bucket deletes photos older than the limit on its own.");
        var keepForm = AddGrid(keep);
        // The value is bounded by `ProfileLimits.RetentionDays`. The refresh callback lets the
        // cost hint and the manual lifecycle instructions below pick up the new number of days.
        AddIntField(keepForm, "Keep photos for", c.RetentionDays, v => c.RetentionDays = v,
            "90 days is recommended. Most operators then stay inside R2's free 10 GB.", "days (0 = forever)", ProfileLimits.RetentionDays, RefreshCurrentCategory);
        // The combo stores display text, so the enum is mapped by comparing against the exact
        // label. Any value other than `WhenSessionEnds` shows as idle, and any text other than the
        // session-end label saves as `WhenIdle`. Changing either label string on one side only
        // would break the round trip.
        AddComboField(keepForm, "Upload", ["Only while the booth is idle (kinder to the PC)", "As soon as each session ends (link works sooner)"],
            c.Timing == CloudUploadTiming.WhenSessionEnds ? "As soon as each session ends (link works sooner)" : "Only while the booth is idle (kinder to the PC)",
            v => c.Timing = v == "As soon as each session ends (link works sooner)" ? CloudUploadTiming.WhenSessionEnds : CloudUploadTiming.WhenIdle,
            "While idle never slows the live view, but a guest who opens their link at once may briefly see \"still uploading\". As each session ends gives them a working link before they leave.");
        // The size depends only on the photos and animation switches. The free-allowance session
        // count is then derived from that size.
        double mbPerSession = CloudCostEstimate.MegabytesPerSession(c.UploadPhotos, c.UploadAnimation);
        int sessionsPerFreeAllowance = CloudCostEstimate.SessionsWithinFreeAllowance(mbPerSession);
        // The monthly figure is allowance × 30 ÷ days in integer arithmetic. If the allowance came
        // to 2000 sessions and photos are kept 90 days, 2000 × 30 ÷ 90 = 666 sessions a month.
        // `Math.Max` keeps the divisor at least 1, and zero days takes the "kept forever" wording
        // instead.
        AddHint(keep, $"About {mbPerSession:0.#} MB a session at this setting · R2's free 10 GB holds about {sessionsPerFreeAllowance:N0} sessions"
            + (c.RetentionDays > 0
                ? $" · keeping {c.RetentionDays} days stays free up to about {sessionsPerFreeAllowance * 30 / Math.Max(1, c.RetentionDays):N0} sessions a month. Beyond that, $0.015 per GB a month."
                : " · kept forever, storage only grows. Set a number of days once you pass the free 10 GB."));
        AddHint(keep, CostDisclaimer);
        var (applyButton, applyResult) = AddTestRow(keep, "Apply the keep rule to the bucket");
        // Pushes the retention rule to the bucket itself, so expiry happens on the storage side
        // and not on the booth.
        applyButton.Click += async (_, _) =>
        {
            R2Storage? r2;
            try { r2 = R2Storage.FromSettings(c); }
            catch (Exception ex) { applyResult.Text = "Could not connect: " + ex.Message; applyResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"); return; }
            if (r2 is null) { applyResult.Text = "Connect the bucket above first."; applyResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText"); return; }
            applyButton.IsEnabled = false;
            applyResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary");
            applyResult.Text = "Applying…";
            try
            {
                // Sends the current RetentionDays, including zero, which the success text reports
                // as keeping photos forever.
                await r2.SetRetentionDaysAsync(c.RetentionDays);
                applyResult.Text = c.RetentionDays > 0 ? $"Done. The bucket deletes photos older than {c.RetentionDays} days." : "Done. The bucket keeps photos forever.";
                applyResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Accent");
            }
            catch (Exception ex)
            {
                // On failure only the exception message is shown, which is where an access-denied
                // reply surfaces. The hint below covers that case.
                applyResult.Text = ex.Message;
                applyResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
            }
            applyButton.IsEnabled = true;
        };
        // Gives the manual path for tokens that may not change bucket settings. "N" stands in for
        // the day count when retention is zero.
        AddHint(keep, "If this says access denied, your token cannot change bucket settings. Set the rule in Cloudflare instead: open R2, then your bucket, then Settings, then Object lifecycle rules, and add a rule that deletes objects after " + (c.RetentionDays > 0 ? c.RetentionDays.ToString() : "N") + " days. Uploads work either way.");
    }

    /// <summary>
    /// Lays out the AI page: on/off header, service choice with a price comparison, the chosen
    /// service's own fields, the key test and spending limits. Every value goes to `_profile.Ai`.
    /// </summary>
    private void BuildAiSetup()
    {
        var ai = _profile.Ai;
        var options = AiServices.All;
        // `Resolve` picks the service described by the saved settings. Everything built below,
        // including fields, prices, links and caution, comes from this one object.
        var current = AiServices.Resolve(ai);

        var intro = AddCard("AI filters", "Turns a guest's photo into whatever a prompt says (a vampire, an oil painting) through an AI image service you hold the account with. You pay the service a few cents a photo. Every AI photo leaves the booth for that service, so say so on the screen where guests choose.");
        // The last step is ticked once the profile holds at least one AI filter. "Pick a service"
        // is always ticked because `Resolve` always yields a current service.
        AddConnectionHeader(intro,
            !ai.Enabled ? (ai.HasConnection ? "Off, key is in" : "Off") : ai.HasConnection ? "On · " + current.Name : "On, but no key",
            !ai.Enabled ? "Brush.BorderStrong" : ai.HasConnection ? "Brush.Success" : "Brush.Warning",
            new[] { "AI filters", "AI looks on a strip design" },
            new[] { ("Pick a service", true), ("Account and key", ai.HasConnection),
                    ("Test", _aiTestPassed), ("Switch on", ai.Enabled), ("Make filters under Filters / AI", _profile.AiFilters.Count > 0) },
            null);
        // Turning AI on or off sets every AI filter to the same value. Turning it on
        // therefore also enables filters that were switched off one by one.
        AddCheckField(intro, "Transform photos with AI", ai.Enabled, v =>
        {
            // The master switch is written first, then every AI filter in the profile gets the
            // same value. The refresh keeps the header in step.
            ai.Enabled = v;
            foreach (var f in _profile.AiFilters)
                f.Enabled = v;
            RefreshCurrentCategory();
        }, "Off: no photo leaves the booth, whatever the screens offer. Filters are made under Filters / AI.");

        AddHideKeysToggle(intro);
        AddCopyFromProfile(intro, new[] { "ai" }, "the AI service");

        var service = AddCard("Service", "Each service shows its price and what signing up takes.");
        var picker = new ComboBox { Width = TextFieldWidth, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var option in options) picker.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Id });
        // Selects the row whose Tag equals the resolved service's Id. This is set before
        // `SelectionChanged` is hooked, so the initial selection does not trigger a service
        // switch.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag! == current.Id);
        picker.SelectionChanged += (_, _) =>
        {
            // Acts only when the picked Id differs from the stored service, which also makes
            // re-selecting the same row a no-op.
            if (picker.SelectedItem is ComboBoxItem {Tag: string id} && id != ai.Service)
            {
                // Replace the settings wholesale (an AiService edits ai.Settings in place), then
                // restore any value the guest had already typed that this service also uses.
                var carried = ai.Settings;
                // Service must change before Resolve so Resolve returns the new service.
                ai.Service = id;
                // Resolving again after the Service change yields the new service's field list.
                var fresh = AiServices.Resolve(ai);
                // Keys the new service lacks are dropped.
                ai.Settings = new Dictionary<string, string>();
                foreach (var field in fresh.Fields)
                {
                    // A carried value wins over the new field's default. Empty results are not
                    // stored at all, so a field with neither a typed value nor a default stays
                    // absent from Settings. For example, a key field that both services declare
                    // keeps what was typed under the first one.
                    var value = carried.GetValueOrDefault(field.Key) ?? field.Default;
                    if (!string.IsNullOrEmpty(value)) ai.Settings[field.Key] = value;
                }
                // Rebuilding is needed because the catalog highlight, links, caution and account
                // fields were all built for the old service.
                RefreshCurrentCategory();
            }
        };
        service.Children.Add(picker);
        // Every row's price up front, so the dropdown is a comparison and not a gamble. The
        // chosen one is highlighted.
        var catalog = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 4) };
        foreach (var option in options)
        {
            // Matching is by Id against the resolved service, so exactly one cell is highlighted
            // when Ids are unique.
            bool chosen = option.Id == current.Id;
            var cell = new StackPanel();
            cell.Children.Add(new TextBlock { Text = (chosen ? "✓  " : "") + option.Name, FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            cell.Children.Add(new TextBlock { Text = option.Cost, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"), Margin = new Thickness(0, 2, 0, 0) });
            catalog.Children.Add(new Border
            {
                Child = cell, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(6),
                Background = chosen ? (Brush)ThemeResources.Res(this, "Brush.AccentSoft") : Brushes.Transparent,
                BorderBrush = chosen ? (Brush)ThemeResources.Res(this, "Brush.Accent") : (Brush)ThemeResources.Res(this, "Brush.Border"),
                BorderThickness = new Thickness(1), Opacity = chosen ? 1 : PhoneZoom
            });
        }
        service.Children.Add(catalog);
        AddHint(service, current.Setup);
        AddHint(service, CostDisclaimer);
        AddSiteLink(service, current.Site);
        AddGuideButton(service, current.Id);
        // An empty caution string means no notice at all.
        if (current.Caution.Length > 0)
        {
            AddNotice(service, "Warning", "Before you book an event on it", current.Caution);
        }

        var accountCard = AddGrid(service);
        // The fields come from the resolved service, so a key left in Settings by a different
        // service gets no input here.
        foreach (var field in current.Fields)
        {
            // Read the saved value first, falling back to the field's default.
            string saved = ai.Settings.TryGetValue(field.Key, out var s) ? s : field.Default;
            // Kinds other than Secret, Model and Choice fall to a plain text box.
            switch (field.Kind)
            {
                case AiFieldKind.Secret:
                    // Each setter captures its own loop field, since a foreach variable is fresh
                    // per iteration, and writes the answer under the field's key.
                    AddSecretField(accountCard, field.Label, saved, v => ai.Settings[field.Key] = v, field.Info);
                    break;
                case AiFieldKind.Model:
                    BuildModelPicker(accountCard, ai, current, field, saved);
                    break;
                case AiFieldKind.Choice:
                    // A Choice field with no option list gets an empty combo rather than failing.
                    AddComboField(accountCard, field.Label, field.Options?.ToArray() ?? [], saved, v => ai.Settings[field.Key] = v, field.Info);
                    break;
                default:
                    AddTextField(accountCard, field.Label, saved, v => ai.Settings[field.Key] = v, field.Info);
                    break;
            }
        }
        var (testButton, testResult) = AddTestRow(service, "Test the key");
        // The handler finds its result line from the button's parent panel, so the returned
        // `testResult` is not passed along.
        testButton.Click += TestAiClicked;
        AddHint(service, "Sends one small test picture. The service charges it as one photo, a few cents.");

        var limits = AddCard("Limits", "Past a limit the AI filter stops and guests get their plain photos. A session is never refused.");
        var limitsForm = AddGrid(limits);
        // Zero means no limit. The event cap counts photos, not sessions.
        AddIntField(limitsForm, "AI photos per event", ai.EventCap, v => ai.EventCap = v,
            "Counts photos, so a four-photo strip spends four. Outside a booked event, the day counts as the event.", "photos (0 = no limit)");
        AddIntField(limitsForm, "AI photos per day", ai.DailyCap, v => ai.DailyCap = v, "A cap on the bill, whatever the event limit says.", "photos (0 = no limit)");
        var extra = AddGrid(AddAdvanced(limits));
        AddIntField(extra, "Give up on a photo after", ai.TimeoutSeconds, v => ai.TimeoutSeconds = v,
            "How long to wait for one photo before using the original.", "seconds");
        AddCheckField(extra, "If a photo fails, try once more", ai.RetryOnFailure, v => ai.RetryOnFailure = v,
            "Retries after a dropped connection or a busy service. A refused picture is not retried.");
        AddTextField(extra, "Keep-faces sentence", ai.KeepFacesClause, v => ai.KeepFacesClause = v,
            "Added to the end of a filter's prompt when the filter asks to keep faces. Change it if your model ignores it.", wide: true, 0, null, false);
        BuildAiUsage();
    }

    /// <summary>
    /// The service's models with their prices, in a box that also takes a model typed by hand,
    /// which is sent as typed.
    /// </summary>
    private void BuildModelPicker(Panel body, AiSettings ai, AiService service, AiField field, string current)
    {
        // The label is placed on its own, and the editable combo is placed after it with `Place`.
        AddLabel(body, field.Label, field.Info);
        var picker = new ComboBox { IsEditable = true, Width = TextFieldWidth, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var model in service.Models)
            // The box shows the id it stores, so a pick and a typed name read the same; the
            // name and price are on the tip.
            picker.Items.Add(new ComboBoxItem { Content = model.Id, Tag = model.Id, ToolTip = model.Name + " · " + model.Cost });
        // The saved model is matched to a list entry ignoring case, so "Model-X" and "model-x"
        // select the same row.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag!, current, StringComparison.OrdinalIgnoreCase));
        // A model the list lacks shows as typed.
        if (picker.SelectedItem is null) picker.Text = current;
        HookAiFieldCombo(ai, field, picker);
        // An editable ComboBox hosts an inner TextBox whose TextChanged bubbles up, so typing a
        // model name reaches this handler. `_building` suppresses the event while the page is
        // being filled in, so only user edits raise ProfileEdited.
        picker.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            if (!_building) ProfileEdited?.Invoke(this, EventArgs.Empty);
        }));
        Place(body, picker);
    }

    /// <summary>
    /// Sends one small picture through the chosen service with the key as typed, and says on the
    /// line beside the button whether it came back.
    /// </summary>
    private async void TestAiClicked(object sender, RoutedEventArgs e)
    {
        // Depends on the layout that `AddTestRow` produces: the result text is the last TextBlock
        // among the button's siblings. Adding another TextBlock after it in that row would send
        // the verdict to the wrong place.
        var button = (Button)sender;
        var result = ((Panel)button.Parent).Children.OfType<TextBlock>().Last();
        var ai = _profile.Ai;
        // Makes a live client from the current AI settings. A null client or a missing connection
        // stops before anything is sent or charged.
        var service = GalnoRel.Ai.AiProviders.Create(ai);
        if (service is null || !ai.HasConnection)
        {
            result.Text = "Fill in the key first.";
            result.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText");
            return;
        }
        button.IsEnabled = false;
        result.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary");
        result.Text = "Sending a small test picture…";
        // Timed with wall-clock UTC, so the reported seconds cover the whole round trip including
        // any wait before a timeout.
        var start = DateTime.UtcNow;
        AiResult answer;
        try
        {
            // At least 10 seconds, even when the booth's own limit is shorter.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(10, ai.TimeoutSeconds)));
            // Uses the model the settings resolve to with no filter override, and a harmless
            // prompt so a working key should return an image.
            answer = await service.TransformAsync(TestCardJpeg(),
                new AiRequest("Make this picture a little brighter. Change nothing else.", AiServices.ModelFor(ai, null)), limit.Token);
        }
        catch (OperationCanceledException) { answer = AiResult.Failed("No answer within the time limit", DateTime.UtcNow - start); }
        catch (Exception ex) { answer = AiResult.Failed(ex.Message, DateTime.UtcNow - start); }
        // Re-enabled before the verdict is written, on every path that got past the early return.
        button.IsEnabled = true;
        var seconds = (DateTime.UtcNow - start).TotalSeconds;
        // Refused is reported separately because it proves the key reached the service. Every
        // outcome other than Done and Refused reads as a connection failure.
        result.Text = answer.Outcome switch
        {
            AiOutcome.Done => $"Connected. A picture came back in {seconds:0.#} s.",
            AiOutcome.Refused => "The key works, but the service declined the test picture: " + answer.Reason,
            _ => "Could not connect: " + answer.Reason,
        };
        result.Foreground = (Brush)ThemeResources.Res(this, answer.Outcome switch
        {
            AiOutcome.Done => "Brush.Accent",
            AiOutcome.Refused => "Brush.WarningText",
            _ => "Brush.Danger",
        });
        // The first success ticks the Test step; a later failure leaves it ticked.
        if (answer.Outcome == AiOutcome.Done && !_aiTestPassed)
        {
            _aiTestPassed = true;
            RefreshCurrentCategory();
        }
    }

    /// <summary>
    /// Builds the monitoring header, which is common to every tab, then the body of the open tab
    /// only.
    /// </summary>
    private void BuildMonitoring()
    {
        var m = _profile.Monitoring;
        var cloud = _profile.Cloud;
        // Loaded fresh from saved phone-link settings on each build, so a phone paired elsewhere
        // shows after the next refresh.
        var phones = GalnoRel.Core.Cloud.PhoneLinkSettings.Load().Phones.Count;
        // Alerts count as set up when the topic is non-blank; the topic is not validated here.
        bool alerts = !string.IsNullOrWhiteSpace(m.AlertTopic);
        var intro = AddCard("Monitoring",
            "What the booth does when something fails, and how it reaches you. The GalnoRel Monitoring iPhone app is the best way to watch it: status, sales, photos and alerts, and it tells you if the booth goes offline.");
        // The phone count takes priority over ntfy in the status text. One phone uses the singular
        // wording, and two or more use the count.
        AddConnectionHeader(intro,
            phones > 0 ? (phones == 1 ? "1 phone is watching this booth" : $"{phones} phones are watching this booth")
            : alerts ? "ntfy alerts on · no phone app yet" : "No phone is watching this booth yet",
            phones > 0 || alerts ? "Brush.Success" : "Brush.BorderStrong",
            new[] { "Phone app", "Offline alerts", "ntfy alerts" },
            new[] { ("Health checks on", m.HealthCheckIntervalSeconds > 0), ("Cloud connected (the app reads it)", cloud.HasConnection),
                    ("A phone paired under Phone app", phones > 0) },
            null);
        // The phone app is licensed too, so say so on its own tabs, where someone
        // pairing for the first time will look.
        if (App.License.State.IsWatermarked)
            AddNotice(intro, "Warning", "Monitoring is off until this booth is licensed.", "On the trial the booth sends no phone alerts, publishes no status for the monitor page and takes no phone app commands. Activate a license key under License and it turns on at once, no restart needed.");
        AddHideKeysToggle(intro);
        AddCopyFromProfile(intro, new[] { "alerts" }, "fault alerts");

        // A null or unrecognised tab name falls to the booth health tab.
        switch (OpenTab)
        {
            case "Phone app": BuildPhoneApp(); break;
            case "Live web page":
        AddHint(intro, "Optional. The phone app shows all of this and more; use this page if you want the booth's status on your own website.");
                BuildMonitorPageCards(); break;
            case "Phone alerts": BuildPhoneAlerts(m); break;
            case "Accessories": BuildAccessoriesFolded(); break;
            default: BuildBoothHealth(m); break;
        }
    }

    private void BuildBoothHealth(MonitoringSettings m)
    {
        // All settings on this tab go to the `MonitoringSettings` passed in.
        var unattended = AddCard("Unattended operation", "What the booth does when hardware fails. Out of service shows the message below and closes the payment session, so guests are not charged. A guest mid-session can finish.");
        var form = AddGrid(unattended);
        AddCheckField(form, "Go out of service when a device faults", m.TakeOutOfServiceOnFault, v => m.TakeOutOfServiceOnFault = v,
            "Shows a full-screen notice and closes the payment session, so guests are not charged for prints it cannot make.");
        form = AddGrid(AddAdvanced(unattended));
        // Bounded by `ProfileLimits.HealthCheckSeconds`; zero switches checking off, and the
        // header's Health checks step reads this same value.
        AddIntField(form, "Health check every", m.HealthCheckIntervalSeconds, v => m.HealthCheckIntervalSeconds = v,
            "How often the booth checks the printer and camera. Zero turns checking off.", "s (0 = off)", ProfileLimits.HealthCheckSeconds);
        AddCheckField(form, "Check the printer before printing", m.PreflightPrinterBeforePrinting, v => m.PreflightPrinterBeforePrinting = v,
            "Asks Windows whether the printer is ready before each job, so out of paper shows a message instead of printing nothing.");
        AddCheckField(form, "Auto-reconnect the camera after a dropout", m.AutoReconnectCamera, v => m.AutoReconnectCamera = v,
            "Reopens the camera on its own when it stops sending frames.");

        var messages = AddCard("Guest messages", "What a guest at the booth sees when something has gone wrong.");
        var messageForm = AddGrid(messages);
        AddStyledTextField(messageForm, "Out-of-service headline", m.OutOfServiceMessage, v => m.OutOfServiceMessage = v,
            "Shown full screen when the booth goes out of service. Keep it short and non-technical.");
        // Bounded by `ProfileLimits.FaultMessageSeconds`.
        AddIntField(AddGrid(AddAdvanced(messages)), "Show a fault message for", m.FaultMessageDurationSeconds, v => m.FaultMessageDurationSeconds = v,
            "How long a passing fault message stays on screen.", "s", ProfileLimits.FaultMessageSeconds);
    }

    private void BuildPhoneAlerts(MonitoringSettings m)
    {
        var ntfy = AddCard("ntfy alerts", "A push notification through the free ntfy app, for phones that can't use GalnoRel Monitoring.");
        AddSiteLink(ntfy, "https://ntfy.sh");
        AddGuideButton(ntfy, "ntfy");
        // The typed value is run through `NormalizeTopic` before it is stored.
        AddTextField(ntfy, "ntfy topic", m.AlertTopic, v => m.AlertTopic = v,
            "Install the free ntfy app, subscribe to a long made-up topic name, and type the same name here (like my-booth-4f9c2, not the ntfy.sh address). Anyone who knows the name can read the alerts. Leave blank to send nothing.", wide: true,
            normalize: GalnoRel.Delivery.Ntfy.NtfyNotifier.NormalizeTopic);
        var (alertTest, alertResult) = AddTestRow(ntfy, "Send a test alert");
        alertTest.Click += async (_, _) =>
        {
            // A blank topic is caught before `Problem` is called.
            if (string.IsNullOrWhiteSpace(m.AlertTopic)) { alertResult.Text = "Put a topic in first."; alertResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText"); return; }
            // Treat a topic with a space or a slash in it as wrong and say so, rather
            // than send to an address that cannot be the booth's.
            string problem = GalnoRel.Delivery.Ntfy.NtfyNotifier.Problem(m.AlertTopic);
            // `Problem` returns null for an acceptable topic and otherwise a message, which is
            // shown as is and stops the send.
            if (problem != null) { alertResult.Text = problem; alertResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger"); return; }
            var notifier = GalnoRel.Delivery.Ntfy.NtfyNotifier.FromTopic(m.AlertTopic);
            alertTest.IsEnabled = false;
            alertResult.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary");
            alertResult.Text = "Sending…";
            // The title starts with the profile name, so a phone that watches several booths can
            // tell which one sent the test.
            var result = await notifier.SendDetailedAsync(_profile.Name + ": Test alert", "This is a test from GalnoRel. Phone alerts are working.", false, "white_check_mark");
            alertTest.IsEnabled = true;
            // On success the endpoint actually used is shown, so the user can compare it with the
            // topic their phone subscribed to.
            alertResult.Text = result.Ok ? "Sent to " + notifier.Endpoint + ". If your phone did not buzz, the app is subscribed to a different topic." : result.Message;
            alertResult.Foreground = (Brush)ThemeResources.Res(this, result.Ok ? "Brush.Accent" : "Brush.Danger");
        };
        AddHint(ntfy, "No account needed. A missed alert never stops the booth. Which alerts go out is set below.");
        BuildAlertList(m);
    }

    /// <summary>Every alert the booth can send, each with its own switch and words.</summary>
    private void BuildAlertList(MonitoringSettings m)
    {
        var card = AddCard("Which alerts go out", "Each one has its own switch and its own words. The phone app gets the same ones.");
        // The booth name is loaded once and handed to every rule, rather than loaded once per
        // alert kind.
        var booth = GalnoRel.Core.Cloud.BoothIdentity.Load().Name;
        // One rule row is added for each entry in `AlertKinds.All`, in that order.
        foreach (var kind in AlertKinds.All) AddAlertRule(card, m, kind, booth);
    }
}
