/*
 * Publishes the booth's monitor files to the cloud off the UI thread, in four independent
 * sections: per-day history with an index, the sealed guest contacts list, the phone app's guest
 * lists and monthly totals, and strip template images. Each section catches its own exceptions,
 * logs them and sets the shared failure flag, so one failing section does not stop the others.
 * Which files are live is carried in the `state` record, replaced by copies as sections finish,
 * then saved. Results are finally posted back to window fields on the UI thread, where the next
 * run reads them to skip unchanged uploads.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using System.Windows.Media.Animation;
using GalnoRel.Core.Cloud;

namespace GalnoRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The background half of <see cref="PublishMonitorFiles"/>: the history, the guest list,
    /// the phones' own files and the strip templates, from what was read on the UI thread.
    /// </summary>
    private async Task PublishMonitorHistory(string profileId, CloudSettings cloud, MonitorSettings monitor, string pin,
        string boothId, string monitorKey, string? profilesRoot, List<(string Id, string)> formContacts,
        List<(string, StripLayout)> strips, IReadOnlyDictionary<string, string> tokens, Func<string, string?> resolve,
        (string Pin, string MonitorKey, string BoothId, byte[] SealKey, string FileName)? keyed, string? sentBefore, MonitorFilesState state)
    {
        // history becomes true only when the index upload succeeds; failed collects every failure
        // from every section.
        bool history = false, failed = false;
        ContactsInfo? contactsUpload = null;
        var templates = new Dictionary<string, (string, string)>();
        // Starts from the previous fingerprint so an unchanged list is not uploaded again; it is
        // replaced only after a successful upload.
        string? sent = sentBefore;
        // One timestamp serves the retention cutoff, the day grouping and the guest list seal, so
        // all files agree.
        DateTime now = DateTime.UtcNow;
        // Collects "alias|file" keys for phone files published in this run; the cleanup loop
        // compares them against state.PhoneFiles.
        var wanted = new List<string>();

        // One of the phones' files, kept on the list of files a phone reads once it is up.
        async Task PublishPhoneFileAsync(string? alias, string file, Func<byte[]> content)
        {
            // A null alias is keyed as an empty string, for example "|history/months.json", and
            // the cleanup loop turns it back into null.
            if (await _cloud.PutMonitorFileAsync(file, content(), "application/json", alias))
                wanted.Add((alias ?? "") + "|" + file);
            else failed = true;
        }

        // A phone's guest list, sealed to the key only that phone holds.
        Task PublishGuestListAsync(string? alias, PairedPhone phone, List<GuestRow> rows) =>
            PublishPhoneFileAsync(alias, GuestList.FileName(phone.Id, phone.SealKey!),
                () => Encoding.UTF8.GetBytes(GuestList.Seal(GuestList.Plain(boothId, now, rows), phone.SealKey!, boothId)));

        try
        {
            // The timeline: one small file per day through the retention window.
            if (monitor.ShowPhotos)
            {
                // A RetentionDays of zero or less means no cutoff. Only this profile's sessions
                // are read, and revenue is nulled when hidden so it never appears in any file.
                var sessions = _eventLogger.GetSessionsSince(
                    cloud.RetentionDays > 0 ? now.AddDays(-cloud.RetentionDays) : DateTime.MinValue, profileId)
                    .Select(r => new HistorySession(r.Code, r.StartedUtc, r.Kind, r.PhotoCount, r.PrintCount,
                        monitor.ShowRevenue ? r.AmountPaid : null));
                // Sessions are grouped by local calendar day, not UTC.
                var days = MonitorHistory.ByDay(sessions, TimeZoneInfo.Local, now, cloud.RetentionDays);

                foreach (var (day, daySessions) in days)
                {
                    bool fileOk = await _cloud.PutMonitorFileAsync(
                        MonitorHistory.DayFile(day.Day),
                        Encoding.UTF8.GetBytes(CloudJson.Serialize(MonitorHistory.Published(daySessions))),
                        "application/json");
                    // A failed day file is recorded but the loop goes on to the remaining days.
                    failed |= !fileOk;
                }

                // Index entries hide prints and revenue; the day files hide revenue only.
                var index = new HistoryIndex(cloud.RetentionDays,
                    days.Select(d => d.Item1 with
                    {
                        Prints = monitor.ShowPrints ? d.Item1.Prints : null,
                        Revenue = monitor.ShowRevenue ? d.Item1.Revenue : null
                    }).ToList());
                bool indexOk = await _cloud.PutMonitorFileAsync("history/index.json",
                    Encoding.UTF8.GetBytes(CloudJson.Serialize(index)), "application/json");
                // History counts as sent on the index upload alone, even if some day files failed.
                history = indexOk;
                failed |= !indexOk;
            }
            else
                await _cloud.BlankMonitorFilesAsync(true);
        }
        catch (Exception e) { App.LogHandled(e, "Monitor history"); failed = true; }

        // The guest list, opt-in per booth.
        try
        {
            string? name = null;
            // Both refusals leave name null and Published false, so the stale check below blanks
            // any list published earlier.
            if (!cloud.UploadContacts)
                contactsUpload = new ContactsInfo(false,
                    "This booth does not send guests' phone numbers. Check " +
                    "\"Guests' phone numbers and emails\" under Cloud.", 0, ContactsVault.Iterations);
            else if (!RemoteControl.CanSign(pin) || string.IsNullOrEmpty(monitorKey))
                contactsUpload = new ContactsInfo(false,
                    "Phone numbers are locked with the control PIN, which needs 8 or more characters. Change it under Monitoring.",
                    0, ContactsVault.Iterations);
            else
            {
                // Keys are derived once and cached.
                if (keyed is null)
                {
                    // The seal key and the file name both come from the PIN, monitor key and booth
                    // id, so changing any of them moves the list to a new file name.
                    var (key, file) = ContactsVault.Derive(pin, monitorKey, boothId);
                    keyed = (pin, monitorKey, boothId, key, file);
                }
                name = keyed.Value.FileName;

                // Per-profile settings override the booth defaults. A profile missing from them
                // falls back to the booth-wide flags, with its id as the display name.
                var settings = ContactSettingsByProfile(profilesRoot);

                // Every session in the journal is read again, so every guest is included.
                var entries = new List<GuestContact>();
                // All sessions from all profiles are read here, unlike the history section, which
                // reads one profile.
                foreach (var r in _eventLogger.GetSessionsSince(DateTime.MinValue))
                {
                    bool allowed;
                    bool mask;
                    string? displayName;
                    if (settings.TryGetValue(r.ProfileId, out var s)) (allowed, mask, displayName) = s;
                    else { allowed = cloud.UploadContacts; mask = cloud.MaskContacts; displayName = r.ProfileId; }
                    if (!allowed) continue;

                    string okToRepost = AnswerOf(r.Answers, "OK to repost");
                    // An answer of "yes" appends " · OK to repost: yes" to each of that session's
                    // labels.
                    string repostNote = okToRepost is { Length: > 0 } ? " · OK to repost: " + okToRepost : "";

                    if (!string.IsNullOrWhiteSpace(r.DeliveryRecipient))
                        entries.Add(new GuestContact(r.Code, r.StartedUtc,
                            ContactForLog(r.DeliveryRecipient, mask), "Photos sent to" + repostNote, displayName));

                    foreach (var (id, what) in formContacts)
                    {
                        string value = AnswerOf(r.Answers, id);
                        // A form answer equal to the delivery recipient, ignoring case, is
                        // skipped, so an address given twice is listed once.
                        if (value is { Length: > 0 } && !string.Equals(value, r.DeliveryRecipient,
                            StringComparison.OrdinalIgnoreCase))
                            entries.Add(new GuestContact(r.Code, r.StartedUtc, ContactForLog(value, mask), what,
                                displayName));
                    }
                }

                // The fingerprint is taken over the unsealed entries and includes the file name,
                // so a PIN change forces a new upload even when the guests are the same.
                string fingerprint = name + "|" + System.Text.Json.JsonSerializer.Serialize(entries);
                // A matching fingerprint counts as success without uploading anything.
                bool contactsOk = fingerprint == sent ||
                    await _cloud.PutMonitorFileAsync(name,
                        Encoding.UTF8.GetBytes(ContactsVault.Seal(entries, keyed.Value.SealKey)), "application/json");
                if (contactsOk) sent = fingerprint;
                failed |= !contactsOk;
                // The count reports the entries even when the upload was skipped as unchanged.
                contactsUpload = contactsOk
                    ? new ContactsInfo(true, null, entries.Count, ContactsVault.Iterations)
                    : new ContactsInfo(false, "The list has not uploaded yet. Try again in a minute.",
                        0, ContactsVault.Iterations);
            }

            // The list's file name changes with the PIN. Blank the old file once, so a
            // phone still scanning the old code reads nothing rather than stale guests.
            string? stale = state.ContactsFile;
            // Blanking happens both when the name changed and when contacts are now refused, since
            // name is then null.
            if (stale is not null && stale != name)
            {
                await _cloud.BlankMonitorFilesAsync(false, contactsFile: stale);
                state = state with { ContactsFile = null };
            }

            // Only record the name once the list is safely in place.
            if (name != null && contactsUpload?.Published == true)
                state = state with { ContactsFile = name };
        }
        catch (Exception e) { App.LogHandled(e, "Monitor phone numbers"); failed = true; }

        // The phone app's own guest lists and monthly totals.
        try
        {
            const string monthsFile = "history/months.json";
            // Without settings serving this monitor key, or without phones, wanted stays empty and
            // the cleanup below blanks every phone file recorded earlier.
            var cfg = PhoneLinkSettings.TryLoad();
            if (cfg?.Serves(monitorKey) == true && cfg.Phones.Count > 0)
            {
                var allRecords = _eventLogger.GetSessionsSince(DateTime.MinValue);
                var appNames = ContactSettingsByProfile(profilesRoot);
                // Rows are sorted by start time; sessions for which GuestList.Row gives null are
                // dropped by OfType.
                var rows = allRecords
                    .OrderBy(r => r.StartedUtc)
                    .Select(r => GuestList.Row(r.Code, r.StartedUtc, r.DeliveryRecipient,
                        r.ProfileId, r.Answers, r.Kind, appNames))
                    .OfType<GuestRow>()
                    .ToList();

                // Monthly totals exist only when revenue is shown, and are then published once
                // under the default alias.
                var months = monitor.ShowRevenue
                    ? GuestList.MonthsJson(GuestList.Months(
                        allRecords.Select(r => (r.StartedUtc, r.PrintCount, r.AmountPaid)),
                        TimeZoneInfo.Local))
                    : null;
                if (months is not null)
                    await PublishPhoneFileAsync(null, monthsFile, () => months);

                foreach (var p in cfg.Phones)
                {
                    // Phones without Perms are legacy and read the default alias. Others need a
                    // ViewKey different from the monitor key, which becomes their alias; without
                    // one the phone is skipped.
                    bool legacy = p.Perms is null;
                    string? alias = legacy ? null : (p.ViewKey is { } k && k != monitorKey ? k : null);
                    if (!legacy && alias is null) continue;

                    // Guests' totals, for the booth's revenue tap.
                    if (!legacy && months is not null && p.May("sales"))
                        await PublishPhoneFileAsync(alias, monthsFile, () => months);

                    // Guest records travel under the phone's own sealing key.
                    if (p.SealKey is not null && (legacy || p.May("guests")))
                        await PublishGuestListAsync(alias, p, rows);
                }
            }

            // Clear files no phone reads any more, so a dropped phone does not keep reading its list.
            foreach (string old in (state.PhoneFiles ?? []).Except(wanted).ToList())
            {
                // The key is split at its first bar; an empty alias goes back to null for the put.
                int bar = old.IndexOf('|');
                string file = old[(bar + 1)..], alias = old[..bar];
                // The months file is blanked to an empty totals list; any other file becomes an
                // empty JSON object.
                byte[] blank = file == monthsFile
                    ? GuestList.MonthsJson(Array.Empty<MonthTotal>())
                    : "{}"u8.ToArray();
                if (await _cloud.PutMonitorFileAsync(file, blank, "application/json",
                    alias.Length == 0 ? null : alias)) continue;
                // A file that could not be blanked stays on the list, so the next run tries again.
                wanted.Add(old);
                failed = true;
            }
            // Duplicate keys are removed before the list is recorded.
            state = state with { PhoneFiles = [.. wanted.Distinct()] };
        }
        catch (Exception e) { App.LogHandled(e, "Phone app guest lists"); failed = true; }

        // Offer designs go up again only when their layout changes.
        try
        {
            // Every current strip counts as offered, even if its upload fails below, so a failed
            // upload is not blanked as stale.
            var offered = strips.Select(s => OverlaySwaps.TemplateFile(s.Item1)).ToHashSet();
            foreach (var (name, layout) in strips)
            {
                // The version is the first 12 hex digits, lowercased, of a SHA-256 over the
                // layout's JSON.
                string hash = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(layout))))[..12].ToLowerInvariant();
                string file = OverlaySwaps.TemplateFile(name);
                // The image is redrawn and uploaded only when the hash differs from the one last
                // drawn.
                if (_templateDrawnFrom.GetValueOrDefault(name) != hash &&
                    !await _cloud.PutMonitorFileAsync(file,
                        StripCompositor.ComposeTemplate(layout, resolve, tokens), "image/png"))
                {
                    // A failed strip is left out of templates, so its hash is dropped from
                    // _templateDrawnFrom and the next run uploads it again.
                    failed = true;
                    continue;
                }
                // Adding "?v=" with the hash changes the URL whenever the design changes.
                templates[name] = (file + "?v=" + hash, hash);
            }

            // Templates recorded earlier but no longer offered are blanked.
            var stale = state.Templates.Where(f => !offered.Contains(f)).ToList();
            if (stale.Count > 0) await _cloud.BlankMonitorFilesAsync(false, templateFiles: stale);
            state = state with { Templates = [.. offered] };
        }
        catch (Exception e) { App.LogHandled(e, "Monitor templates"); failed = true; }

        // The state is saved here, on the background thread, before the window fields are updated.
        SaveMonitorFilesState(state);
        // The window fields are set on the UI thread; the call is queued and not awaited.
        Dispatcher.BeginInvoke(() =>
        {
            _monitorHistorySent = history;
            _monitorContacts = contactsUpload;
            _contactsSent = sent;
            _monitorFilesFailed = failed;
            // The stored pairs are split into the versioned URLs and the hashes that decide the
            // next run's redraws.
            _templates = templates.ToDictionary(t => t.Key, t => t.Value.Item1);
            _templateDrawnFrom = templates.ToDictionary(t => t.Key, t => t.Value.Item2);
            _contactsKey = keyed;
        });
    }
}
