using System.Collections.Concurrent;

using System.IO;

using System.Security.Cryptography;

using System.Text.Json;

using GalnoRel.Core;

using GalnoRel.Core.Abstractions;

using GalnoRel.Core.Cloud;

using GalnoRel.Core.Models;

using GalnoRel.Delivery.Ntfy;

using GalnoRel.Delivery.S3;
using System.Text;

namespace GalnoRel.App.Cloud;

/// <summary>Pushes archived sessions to the configured cloud storage in the background,
/// keeps the booth's live status up to date, and raises staff alerts.</summary>
public sealed partial class CloudCoordinator : IDisposable {
    private readonly Profile _profile;
    private readonly BoothIdentity _booth;
    private readonly Action<string, string> _log;
    private readonly Func<bool> _isLicensed;

    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<string, (string Message, DateTime SentUtc)> _lastAlerts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Recent alerts and notes, so Cloud status can show what was sent to staff.</summary>
    public MonitorEvents Events { get; } = new();

    private readonly ICloudStorage? _storage;
    private readonly CloudUploadQueue _queue;
    private readonly CloudUploader? _uploader;
    private readonly NtfyNotifier? _ntfy;

    private DateTime _lastPushUtc = DateTime.MinValue;
    private DateTime _lastPagesUtc = DateTime.MinValue;
    private static readonly TimeSpan PagesEvery = TimeSpan.FromHours(1);

    /// <summary>When each alert kind was last pushed, so an effect that follows a fresh
    /// cause isn't pushed as well.</summary>
    private readonly Dictionary<string, DateTime> _pushedAt = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan SameIncident = TimeSpan.FromMinutes(2);


    /// <summary>Recent card declines, for spotting a run of them inside the window.</summary>
    private readonly Queue<DateTime> _declines = new();
    public static readonly TimeSpan DeclineWindow = TimeSpan.FromMinutes(10);
    public const int DeclineRun = 3;

    /// <summary>The most recent remote command acknowledgement, shown in Cloud status.
    /// Setting it also records it among <see cref="Acks"/>.</summary>
    public RemoteCommandAck? LastCommand {
        get => _lastCommand;
        set {
            _lastCommand = value;
            if (value is null) return;
            lock (_acks) {
                _acks.Insert(0, value);
                // Newest first, keeping the ten most recent. Setting null leaves the list as it
                // is.
                if (_acks.Count > 10) _acks.RemoveAt(_acks.Count - 1);
            }
        }
    }
    private RemoteCommandAck? _lastCommand;

    /// <summary>The recent ones behind <see cref="LastCommand"/>, newest first.</summary>
    private readonly List<RemoteCommandAck> _acks = new();
    /// <summary>
    /// A copy taken under the lock, so a caller can enumerate it while new acknowledgements arrive.
    /// </summary>
    public IReadOnlyList<RemoteCommandAck> Acks { get { lock (_acks) return _acks.ToList(); } }

    /// <summary>Pushes a phone notification -- set by the app, which owns the phone link
    /// (<see cref="PhoneLink"/>). Called with its alert group, the title and the text.</summary>
    public Action<string, string, string>? PhonePush { get; set; }

    /// <summary>The server remote commands are read from, if any.</summary>
    public string? RemoteServer => RemoteControl.ServerFor(_profile.Monitor, _profile.Cloud.MonitorKey, _isLicensed());

    /// <summary>Where this device keeps its own cloud bookkeeping; tests point it at a folder of
    /// their own.</summary>
    internal static string DataFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel");

    private static string RemoteStatePath => Path.Combine(DataFolder, "remote-state.json");

    /// <summary>The bookkeeping the remote listener keeps on disk: which topic it's been
    /// listening on, where in its stream it got to, and the commands it's already obeyed.</summary>
    /// <param name="Topic">The pin-derived topic this state belongs to -- a changed pin is a
    /// different topic, so the old bookkeeping is not trusted.</param>
    /// <param name="Done">The commands already obeyed, by id.</param>
    private sealed record RemoteState(string Topic, string LastMessageId, List<string> Done);

    /// <summary>New remote commands, if any -- read at most once every ten seconds.</summary>
    public async Task<IReadOnlyList<RemoteCommand>> PollRemoteAsync() {
        string? server = RemoteServer;
        if (server is null) return Array.Empty<RemoteCommand>();
        var now = DateTime.UtcNow;
        if ((now - _lastRemotePollUtc).TotalSeconds < 10) return Array.Empty<RemoteCommand>();
        // Stamped before the poll, so a slow or failed poll still counts toward the ten seconds.
        _lastRemotePollUtc = now;

        string topic = RemoteControl.Topic(_profile.Monitor.RemoteControlPin, _profile.Cloud.MonitorKey, _booth.Id);
        var state = LoadRemoteState();
        // A missing, unreadable or corrupt state file comes back null and is handled as a first
        // look. The stream position and the done list both restart from now.
        if (state is null || state.Topic != topic) {
            // First look at this topic: start from now, so older commands are not replayed.
            state = new RemoteState(topic,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture), new List<string>());
            SaveRemoteState(state);
            return Array.Empty<RemoteCommand>();
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        // A silent stream gives up after eight seconds.
        var messages = await NtfyNotifier.PollAsync(server, topic, state.LastMessageId, timeout.Token);
        // An empty or timed-out poll leaves the saved state as it was.
        if (messages.Count == 0) return Array.Empty<RemoteCommand>();

        var found = new List<RemoteCommand>();
        // Commands already obeyed are kept as "sentMs|id", so each one carries its own age. An
        // entry sent more than twice RemoteControl.MaxAge before this poll is forgotten here. An
        // entry with no '|', a '|' in first place, or an unreadable number is dropped as well.
        long forgetBefore = new DateTimeOffset(now - RemoteControl.MaxAge * 2).ToUnixTimeMilliseconds();
        var done = state.Done.Where(d => {
            int cut = d.IndexOf('|');
            return cut > 0 && long.TryParse(d[..cut], out long sentMs) && sentMs >= forgetBefore;
        }).ToList();
        var seen = done.Select(d => d[(d.IndexOf('|') + 1)..]).ToHashSet(StringComparer.Ordinal);
        foreach (var (_, envelope) in messages) {
            RemoteCommand? command;
            try { command = RemoteControl.Parse(envelope, _booth.Id, now); }
            catch (Exception e) { App.LogHandled(e, "RemoteCommand parse"); continue; }
            if (command is null) continue;
            // Add fails both for a command obeyed on an earlier poll and for the same id repeated
            // within this batch, so each id is returned at most once.
            if (!seen.Add(command.Id)) continue;
            found.Add(command);
            done.Add($"{new DateTimeOffset(command.SentUtc).ToUnixTimeMilliseconds()}|{command.Id}");
        }
        // A cap only guards against endless growth; normal use clears itself, above.
        if (done.Count > 2000) done.RemoveRange(0, done.Count - 2000);
        // The stream position moves to the last message read, including ones that failed to parse
        // or weren't for this booth. None of them is read again, and the done list is saved with
        // it even when nothing new was found.
        SaveRemoteState(state with { LastMessageId = messages[^1].Id, Done = done });
        return found;
    }

    private static RemoteState? LoadRemoteState() {
        try {
            return File.Exists(RemoteStatePath)
                ? JsonSerializer.Deserialize<RemoteState>(File.ReadAllText(RemoteStatePath))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    private static void SaveRemoteState(RemoteState state) {
        try { Directory.CreateDirectory(Path.GetDirectoryName(RemoteStatePath)!); File.WriteAllText(RemoteStatePath, JsonSerializer.Serialize(state)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* kept in memory */ }
    }
    private DateTime _lastRemotePollUtc = DateTime.MinValue;

    public CloudCoordinator(Profile profile, BoothIdentity booth, Action<string, string> log,
                            Func<bool>? isLicensed = null, TestingSettings? testing = null) {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _booth = booth ?? throw new ArgumentNullException(nameof(booth));
        // Without a logger, messages are dropped. Without a licence check, the booth counts as
        // licensed.
        _log = log ?? ((_, _) => { });
        _isLicensed = isLicensed ?? (() => true);
        _queue = new CloudUploadQueue(profile.Id, Path.Combine(DataFolder, "upload-queue"));
        // A local folder stands in for the cloud when testing; R2 otherwise.
        _storage = LocalFolderStorage.FromTesting(testing ?? TestingSettings.Load())
            ?? R2Storage.FromSettings(profile.Cloud);
        if (_storage is not null) {
            _uploader = new CloudUploader(_storage, _queue,
                log: m => _log("CloudUpload", m),
                throttleMs: 150);
        }
        _ntfy = NtfyNotifier.FromTopic(profile.Monitoring.AlertTopic);
        // The retention rule is applied once, in the background, and only when uploads are active.
        if (Active) _ = ApplyRetentionAsync();
    }

    /// <summary>Whether a guest session is under way. Set and cleared by the app; the drain
    /// checks it between files, so a session started mid-push waits rather than
    /// competing.</summary>
    public bool SessionActive { get; set; }

    private volatile bool _draining;

    public bool Active => _storage is not null && _profile.Cloud.Enabled;

    /// <summary>Queues an archived session's files and kicks the uploader.</summary>
    public void EnqueueSession(ArchivedSession archived, SessionFacts facts) {
        if (!Active || _storage is null) return;

        try {
            var settings = _profile.Cloud;
            var built = SessionManifest.Build(facts, settings);
            // The manifest is public: answers, and the person they came from, stay out of it.
            var manifest = built with { Answers = null, Contact = null };
            // Guest answers and contact go to record.json instead, uploaded under the
            // private prefix.
            string? recordFile = null;
            if (built.Answers is { Count: > 0 } || !string.IsNullOrEmpty(built.Contact)) {
                // record.json is only written when there are answers or a contact, so a session
                // without them uploads nothing private.
                recordFile = Path.Combine(archived.Directory, "record.json");
                File.WriteAllText(recordFile, CloudJson.Serialize(new { built.Code, built.WhenUtc, built.Contact, built.Answers }));
            }

            var entries = new List<CloudUploadEntry>();
            if (settings.UploadStrip && archived.StripPath is { } strip && File.Exists(strip))
                entries.Add(new CloudUploadEntry(CloudPaths.Strip(facts.Code), strip, "image/jpeg", "public, max-age=31536000, immutable"));
            if (settings.UploadPhotos) {
                // Keys are one-based: the capture at index 2 goes to Photo(code, 3) and
                // Original(code, 3).
                for (int i = 0; i < archived.PhotoPaths.Count; i++) {
                    string original = archived.PhotoPaths[i];
                    string ai = SessionArchive.AiPathFor(original);
                    // With AI artwork, the artwork is the photo and the capture its original;
                    // without it, the capture is the photo, and also the original when the
                    // session used AI.
                    if (archived.AiPhotoPaths.Contains(ai, StringComparer.OrdinalIgnoreCase) && File.Exists(ai)) {
                        entries.Add(new CloudUploadEntry(CloudPaths.Photo(facts.Code, i + 1), ai, "image/jpeg", "public, max-age=31536000, immutable"));
                        entries.Add(new CloudUploadEntry(CloudPaths.Original(facts.Code, i + 1), original, "image/jpeg", "public, max-age=31536000, immutable"));
                    }
                    else {
                        entries.Add(new CloudUploadEntry(CloudPaths.Photo(facts.Code, i + 1), original, "image/jpeg", "public, max-age=31536000, immutable"));
                        if (facts.HasAi)
                            entries.Add(new CloudUploadEntry(CloudPaths.Original(facts.Code, i + 1), original, "image/jpeg", "public, max-age=31536000, immutable"));
                    }
                }
            }
            if (settings.UploadAnimation && archived.AnimationPath is { } gif && File.Exists(gif))
                entries.Add(new CloudUploadEntry(CloudPaths.Animation(facts.Code), gif, "image/gif", "public, max-age=31536000, immutable"));
            if (facts.HasVideo && archived.VideoPath is { } video && File.Exists(video))
                entries.Add(new CloudUploadEntry(CloudPaths.Video(facts.Code), video, "video/mp4", "public, max-age=31536000, immutable"));
            // Unless the profile lets guests hear the recording, the gallery gets a muted copy
            // and the original with sound goes under its own key for the monitor. The local
            // file keeps exactly what was recorded.
            if (facts.HasRecording && archived.RecordingPath is { } clip && File.Exists(clip)) {
                string? muted = null;
                if (!_profile.SessionRecording.IncludeAudioForGuests) {
                    try {
                        string outPath = Path.Combine(archived.Directory, "recording-muted.mp4");
                        if (Printing.Video.AudioStripper.TryStripAudio(clip, outPath)) muted = outPath;
                    }
                    catch (Exception e) {
                        _log("CloudError", "muting " + facts.Code + "'s recording for guests failed, uploading it with sound: " + e.Message);
                    }
                }
                if (muted is not null) {
                    // Recordings are cached for a minute, like the manifest, while the photos are
                    // marked immutable.
                    entries.Add(new CloudUploadEntry(CloudPaths.Recording(facts.Code), muted, "video/mp4", "public, max-age=60"));
                    entries.Add(new CloudUploadEntry(CloudPaths.RecordingAudio(facts.Code), clip, "video/mp4", "public, max-age=60"));
                    // Only a successful muted copy points the monitor at the recording with sound.
                    // The manifest is therefore written after this step, not before.
                    manifest = manifest with { MonitorRecording = CloudPaths.RecordingAudio(facts.Code) };
                }
                else {
                    entries.Add(new CloudUploadEntry(CloudPaths.Recording(facts.Code), clip, "video/mp4", "public, max-age=60"));
                }
            }
            if (recordFile is not null)
                entries.Add(new CloudUploadEntry(CloudPaths.PrivateRecord(facts.Code), recordFile, "application/json", "private, no-store"));

            // The manifest and the gallery page built from it, cached briefly so a change
            // shows within a minute.
            string manifestFile = Path.Combine(archived.Directory, "session.json");
            // The gallery page below is built from this same manifest, so the page and
            // session.json always agree.
            File.WriteAllText(manifestFile, CloudJson.Serialize(manifest));
            entries.Add(new CloudUploadEntry(CloudPaths.Manifest(facts.Code), manifestFile, "application/json", "public, max-age=60"));

            string pageFile = Path.Combine(archived.Directory, "index.html");
            File.WriteAllText(pageFile, GalleryPage.Build(manifest, _profile.Name, _profile.Microsite));
            entries.Add(new CloudUploadEntry(CloudPaths.GalleryPage(facts.Code), pageFile, "text/html; charset=utf-8", "public, max-age=60"));

            // A short link to the same gallery, where the booth's link pattern has one: a
            // small page redirecting to the gallery's own address.
            string? shortLink = CloudPaths.ShortLinkKey(settings.LinkPattern, facts.Code);
            if (shortLink is not null) {
                string? target = CloudPaths.GuestLink(settings.PublicBaseUrl, facts.Code);
                if (target is not null) {
                    string file = Path.Combine(archived.Directory, "short-link.html");
                    File.WriteAllText(file, CloudPaths.RedirectPage(target));
                    entries.Add(new CloudUploadEntry(shortLink, file, "text/html; charset=utf-8", "public, max-age=60"));
                }
            }

            if (entries.Count == 0) return;

            _queue.Enqueue(new CloudUploadJob(facts.Code, DateTime.UtcNow, entries));
            _log("CloudQueued", $"{facts.Code}: {entries.Count} files");

            // Other timings leave the job queued for OnIdle or a later Pump.
            if (settings.Timing == CloudUploadTiming.WhenSessionEnds)
                Pump();
        }
        catch (Exception e) {
            _log("CloudError", "queueing " + facts.Code + ": " + e.Message);
        }
    }

    /// <summary>Called by the app when the booth is idle: the queue drains whatever the timing,
    /// since a session end queues its files while the session still counts as under way.</summary>
    public void OnIdle() {
        if (Active) Pump();
    }

    public void Pump() {
        // One drain at a time, and none while a guest session is under way.
        if (_uploader is null || _draining || SessionActive) return;
        _draining = true;

        _ = Task.Run(async () => {
            try {
                // The condition is checked between files. A session starting, or Dispose, stops
                // the drain, and what is left stays queued for the next pump.
                int sent = await _uploader.DrainAsync(() => !SessionActive && !_cts.IsCancellationRequested, _cts.Token);
                if (sent > 0) _log("CloudUploaded", sent + " session(s)");
            }
            catch (Exception e) { _log("CloudError", "drain: " + e.Message); }
            finally { _draining = false; }
        });
    }

    /// <summary>Whether monitoring files are published: the booth's own switch, the backend
    /// being configured, and a paid licence.</summary>
    public bool Monitoring => Active && _profile.Cloud.UploadStatus && _isLicensed();

    // The hash of each monitor file last published, keyed by where it went, so an
    // unchanged file isn't sent again.
    private readonly ConcurrentDictionary<string, string> _sentMonitorFiles = new();
    private int _pushInFlight;
    private bool _checkedAfterStart;

    /// <summary>
    /// Whether this moment is due to publish the booth's status if asked. Lets a caller
    /// skip the work of building one when it wouldn't be published.
    /// </summary>
    public bool WouldPushStatus(bool force = false) {
        if (!Monitoring || _storage is null) return false;
        // The interval is never below ProfileLimits.MonitorSeconds.Min. The one-second allowance
        // keeps a timer that ticks on the interval from missing every other push. With a 30 s
        // interval, a call after 29.5 s goes through.
        var interval = TimeSpan.FromSeconds(Math.Max(ProfileLimits.MonitorSeconds.Min, _profile.Monitor.UpdateIntervalSeconds));
        if (!force && DateTime.UtcNow - _lastPushUtc < interval - TimeSpan.FromSeconds(1)) return false;
        // A push slower than the interval is skipped rather than queued: the next one
        // publishes the current state anyway.
        return Volatile.Read(ref _pushInFlight) == 0;
    }

    /// <summary>Builds and publishes the booth's status file, at most every monitor interval.</summary>
    public void PushStatus(BoothStatus status, bool force = false) {
        if (!Monitoring || _storage is null) return;

        var now = DateTime.UtcNow;
        var interval = TimeSpan.FromSeconds(Math.Max(ProfileLimits.MonitorSeconds.Min, _profile.Monitor.UpdateIntervalSeconds));
        if (!force && now - _lastPushUtc < interval - TimeSpan.FromSeconds(1)) return;
        // A push that's still in flight is not stacked on: the next one carries the
        // latest state regardless.
        if (Interlocked.CompareExchange(ref _pushInFlight, 1, 0) != 0) return;
        // Set only after winning the in-flight flag, so a call turned away doesn't push the next
        // one back.
        _lastPushUtc = now;

        var trimmed = status.Trimmed(_profile.Monitor) with {
            BoothId = _booth.Id,
            Name = _booth.Name,
            IntervalSeconds = (int)interval.TotalSeconds,
            PushMs = LastPushMs,
            QueueDepth = SafeQueueDepth()
        };

        _ = Task.Run(async () => {
            var timing = System.Diagnostics.Stopwatch.StartNew();
            try {
                var phones = PhoneLinkSettings.TryLoad();
                if (phones is not null && phones.Serves(_profile.Cloud.MonitorKey))
                    trimmed = trimmed with { GuestFiles = OwnerGuestFiles(phones) };
                await _storage.PutAsync(CloudPaths.Status(_profile.Cloud.MonitorKey, _booth.Id),
                    Encoding.UTF8.GetBytes(CloudJson.Serialize(trimmed)), "application/json",
                    "public, max-age=30", _cts.Token);
                // Measured over the status write itself, before the phone copies.
                LastPushMs = (int)Math.Min(int.MaxValue, timing.ElapsedMilliseconds);
                await PushPhoneCopiesAsync(trimmed);
                // The monitor pages go out on the first successful status write, then at most once
                // an hour. The time is taken before publishing, so a failed publish waits the full
                // hour.
                if (now - _lastPagesUtc > PagesEvery) {
                    _lastPagesUtc = now;
                    await MonitorPublisher.PublishAsync(_storage, _profile, _booth, _cts.Token);
                }
            }
            catch (Exception e) when (!_cts.IsCancellationRequested) {
                // Unknown, not last time's number: a failed timing reads as a timing.
                LastPushMs = null;
                _log("CloudError", "status: " + e.Message);
            }
            finally { Interlocked.Exchange(ref _pushInFlight, 0); }
        });
    }

    /// <summary>Records an event for the monitor, so staff can check the delivery.</summary>
    public void Note(string kind, string text) => Events.Add(kind, Sanitized(text) ?? "");

    /// <summary>The upload queue's length, or null when it can't be read.</summary>
    private int? SafeQueueDepth() {
        try { return _queue.Count(); }
        catch (IOException) { return null; }
    }

    /// <summary>The most recent status write, in milliseconds, or null before one has
    /// completed or after one failed.</summary>
    public int? LastPushMs { get; private set; }

    /// <summary>Raises a staff alert by kind, applying the booth's enabled flag and
    /// message -- see <see cref="AlertKinds"/>. <paramref name="detail"/> is the concrete
    /// cause, appended to the booth's own wording.</summary>
    public void Alert(string kindId, string? detail = null) {
        var kind = AlertKinds.Find(kindId);
        if (kind is null) return;

        // Every decline is counted before the message and hold checks. A run is spotted even when
        // the decline alert itself is off, blank or held back.
        if (kind.Id == "payment-declined") CountDecline();

        string message = AlertKinds.Render(AlertKinds.MessageFor(_profile.Monitoring, kind.Id), _booth.Name, Sanitized(detail));
        // A blank rendered message raises nothing: no note, no fault record, no push.
        if (message.Length == 0) return;

        // A held-back repeat is not noted, and it doesn't refresh the fault record or the push
        // time.
        if (HeldBack(kind.Id, message)) return;

        Note(kind.NoteKind, message);

        // This device's own record of the fault, for a restart to find.
        RememberFault(kind.Id);

        // An effect whose cause was pushed moments ago isn't pushed as well.
        if (FollowsItsCause(kind.Id)) return;
        // Recorded before the licence and ntfy checks, so a cause suppresses its effect even when
        // the cause itself reached nobody.
        lock (_pushedAt) _pushedAt[kind.Id] = DateTime.UtcNow;

        // Phones first, and only paid: the group pushes on the booth's phone link.
        if (_isLicensed()) {
            string? group = PhoneLink.GroupOf(kind.Id);
            // Nothing is pushed to phones until the app sets PhonePush.
            if (group is not null) PhonePush?.Invoke(group, _booth.Name + ": " + kind.Title, message);
        }

        if (_ntfy is null) return;
        // A note to staff is a paid monitoring feature too, and only for kinds switched on.
        if (!_isLicensed() || !AlertKinds.IsOn(_profile.Monitoring, kind.Id)) return;
        _ = Task.Run(async () => {
            if (!await _ntfy.SendAsync(_booth.Name + ": " + kind.Title, message, kind.Urgent, kind.Urgent ? "rotating_light" : "information_source", _cts.Token, MonitorUrl))
                _log("CloudError", "ntfy alert '" + kind.Id + "' did not send");
        });
    }

    /// <summary>Whether this note is a repeat held back: the same message for the same kind
    /// within the booth's repeat window. A changed message goes through.</summary>
    private bool HeldBack(string kindId, string message) {
        int holdFor = _profile.Monitoring.AlertRepeatMinutes;
        // A window of zero or less turns holding off, so every alert goes through.
        if (holdFor <= 0) return false;
        var now = DateTime.UtcNow;
        lock (_lastAlerts) {
            // Only the same message repeated inside the window is the same problem saying
            // itself again.
            if (_lastAlerts.TryGetValue(kindId, out var last)
                && string.Equals(last.Message, message, StringComparison.Ordinal)
                && (now - last.SentUtc).TotalMinutes < holdFor)
                return true;
            // A sent message restarts its window. With a 15-minute window, the same message at 0
            // and 10 minutes is sent once, and again at 16.
            _lastAlerts[kindId] = (message, now);
        }
        return false;
    }

    /// <summary>The record a device keeps of its own last fault, in its app data: where a
    /// restart reads it.</summary>
    private static string OpenFaultPath => Path.Combine(DataFolder, "open-fault.txt");

    /// <summary>Keeps the record: a device fault opens it, the device's recovery closes it, so a
    /// restart after a fault reports the recovery once. A record that can't be written is only
    /// the next start's loss.</summary>
    private static void RememberFault(string kindId) {
        try {
            if (kindId == "device-fault") {
                Directory.CreateDirectory(DataFolder);
                File.WriteAllText(OpenFaultPath, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (kindId == "device-recovered") File.Delete(OpenFaultPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    /// <summary>Run once after the device has been checked: a fault the device left a
    /// record of comes through here as a recovery.</summary>
    public void CheckedHealthy() {
        if (_checkedAfterStart) return;
        // Set before the file check, so an unreadable record isn't checked again by this instance.
        _checkedAfterStart = true;
        try { if (File.Exists(OpenFaultPath)) Alert("device-recovered"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    /// <summary>Whether this kind is the effect of a cause that was pushed within the same
    /// incident.</summary>
    private bool FollowsItsCause(string kindId) {
        string? cause = kindId switch {
            "out-of-service" => "device-fault",
            "back-in-service" => "device-recovered",
            _ => null,
        };
        if (cause is null) return false;
        lock (_pushedAt)
            return _pushedAt.TryGetValue(cause, out var at) && DateTime.UtcNow - at < SameIncident;
    }

    /// <summary>Counts a decline and raises a decline-spike when there are enough in the
    /// window. Once per burst: the count clears when the alert fires.</summary>
    private void CountDecline() {
        var now = DateTime.UtcNow;
        int tally;
        lock (_declines) {
            _declines.Enqueue(now);
            while (_declines.Count > 0 && now - _declines.Peek() > DeclineWindow) _declines.Dequeue();
            tally = _declines.Count;
            // Cleared on firing, so a fourth decline a minute later starts a new count of one.
            if (tally >= DeclineRun) _declines.Clear();
        }
        // Raised outside the lock. The spike alert passes through the same hold and repeat rules
        // as any other.
        if (tally >= DeclineRun) Alert("decline-spike", $"{tally} cards declined in the last {DeclineWindow.TotalMinutes:0} minutes.");
    }

    /// <summary>The seam's own redaction, as the last resort for anything it's handed:
    /// secrets (see <see cref="SecretsInText"/>) and a guest's personal details.</summary>
    private static string? Sanitized(string? text) => PersonalDetails.Redact(SecretsInText.Redact(text));

    /// <summary>Uploads one monitor file unless its content is unchanged since the last
    /// publish. Success records the content, so a failed write is retried next time.</summary>
    /// <returns>Whether the file is published: true on a write and on unchanged content,
    /// false when monitoring is off or the write failed.</returns>
    public async Task<bool> PutMonitorFileAsync(string relative, byte[] content, string contentType, string? folder = null) {
        if (!Monitoring || _storage is null) return false;
        // The hash is recorded only after a successful write, so a failed one is retried on the
        // next publish.
        string hash = Convert.ToHexString(SHA256.HashData(content));
        // Keyed by where the file actually goes, not by its name alone.
        string sentKey = folder is null ? relative : folder + "/" + relative;
        if (_sentMonitorFiles.TryGetValue(sentKey, out string? published) && published == hash) return true;
        try {
            // Without a folder, the file goes under the booth's monitor key.
            await _storage.PutAsync(CloudPaths.MonitorFile(folder ?? _profile.Cloud.MonitorKey, _booth.Id, relative), content, contentType, "public, max-age=30", _cts.Token);
            _sentMonitorFiles[sentKey] = hash;
            return true;
        }
        // Cancellation during shutdown is nobody's error to report.
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return false; }
        catch (Exception e) when (!_cts.IsCancellationRequested) {
            _log("CloudError", relative + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Blanks this booth's monitoring files, for when a booth's published monitor files
    /// should no longer show anything.
    /// </summary>
    public async Task BlankMonitorFilesAsync(bool history, string? contactsFile = null, IEnumerable<string>? templateFiles = null) {
        if (!Monitoring || _storage is null) return;
        try {
            await MonitorPublisher.BlankMonitorFilesAsync(_storage, _profile.Cloud.MonitorKey, _booth.Id, history, contactsFile, templateFiles, _cts.Token);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception e) when (!_cts.IsCancellationRequested) {
            _log("CloudError", "clearing monitor files: " + e.Message);
        }
    }

    /// <summary>Where the public monitoring page for this booth lives, or null if monitoring
    /// files aren't being published.</summary>
    public string? MonitorUrl => Monitoring
        ? CloudPaths.MonitorUrl(_profile.Cloud.PublicBaseUrl, _profile.Cloud.MonitorKey, _booth.Id)
        : null;

    /// <summary>The booth's identity -- the same id its cloud files are named by.</summary>
    public string BoothId => _booth.Id;

    /// <summary>The booth's configured name, the same one its cloud files are named for.</summary>
    public string BoothName => _booth.Name;

    /// <summary>The per-phone copies of the booth's status, each cut down to what that
    /// phone's permissions allow, plus an almost-empty file with only the booth's id for
    /// each view that was dropped.</summary>
    private async Task PushPhoneCopiesAsync(BoothStatus status) {
        if (_storage is null) return;
        var phones = PhoneLinkSettings.TryLoad();
        if (phones is not null && phones.Serves(_profile.Cloud.MonitorKey)) {
            var viewers = phones.Phones.Where(p => p.ViewKey is not null && p.Perms is not null
                && p.ViewKey != _profile.Cloud.MonitorKey);
            foreach (var phone in viewers) {
                string? sealKey = phone.SealKey;
                var copy = status.ForPerms(phone.Perms!) with {
                    GuestFile = sealKey is not null && phone.May("guests")
                        ? GuestList.FileName(phone.Id, sealKey) : null
                };
                var phoneStatus = copy;
                // A phone allowed to see what's free also gets the payment panel, without
                // its discount codes where its own copy had none.
                if (phone.May("free")) phoneStatus = phoneStatus with {
                    Free = PhoneLink.FreeFor(phone, DateTime.UtcNow, TimeZoneInfo.Local),
                    Payment = phoneStatus.Payment ?? (status.Payment is null ? null
                        : status.Payment with { CodesEnabled = false, Codes = Array.Empty<DiscountCodeStatus>() })
                };
                await _storage.PutAsync(CloudPaths.Status(phone.ViewKey!, _booth.Id),
                    Encoding.UTF8.GetBytes(CloudJson.Serialize(phoneStatus)), "application/json",
                    "public, max-age=30", _cts.Token);
            }
            if (phones.DroppedViews.Count > 0) {
                // The dropped view's old status is overwritten with a file holding only the booth
                // id, so it no longer shows anything else.
                var lockedStatus = new BoothStatus { BoothId = _booth.Id };
                byte[] lockedFile = Encoding.UTF8.GetBytes(CloudJson.Serialize(lockedStatus));
                // The monitor key's own view is never blanked here, as the full status lives
                // there.
                foreach (var view in phones.DroppedViews.Where(v => v != _profile.Cloud.MonitorKey)) {
                    await _storage.PutAsync(CloudPaths.Status(view, _booth.Id), lockedFile,
                        "application/json", "public, max-age=30", _cts.Token);
                }
                // Once per dropped view, not on every push.
                PhoneLinkSettings.Update(s => s.DroppedViews.RemoveAll(phones.DroppedViews.Contains));
            }
        }
    }

    public void Dispose() {
        // Cancels uploads, polls, drains and status pushes in progress. A second Dispose is
        // tolerated.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Keeps the booth's own retention rule in step with the backend; a failure is
    /// logged rather than interrupting startup.</summary>
    private async Task ApplyRetentionAsync() {
        try {
            if (_storage is not null)
                await _storage.SetRetentionDaysAsync(_profile.Cloud.RetentionDays, _cts.Token);
        }
        catch (Exception e) when (e.Message.Contains("(403)", StringComparison.Ordinal)) {
            _log("CloudNote", "Keep rule not set by the booth: this R2 key can't change bucket settings. That's fine if the rule is set in Cloudflare (R2 > bucket > Settings > Object lifecycle rules).");
        }
        catch (Exception e) {
            _log("CloudError", "retention: " + e.Message);
        }
    }

    /// <summary>The guest-list file names of the phones paired with full access and a seal
    /// key, by phone id; null when there are none.</summary>
    private static Dictionary<string, string>? OwnerGuestFiles(PhoneLinkSettings phones) {
        // A phone with a seal key and no permissions counts as full access.
        var files = phones.Phones.Where(p => p.Perms is null && p.SealKey is not null)
            .ToDictionary(p => p.Id, p => GuestList.FileName(p.Id, p.SealKey!));
        // Null rather than an empty map when no phone qualifies.
        return files.Count != 0 ? files : null;
    }
}
