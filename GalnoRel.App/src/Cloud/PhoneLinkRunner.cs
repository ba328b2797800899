using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Licensing;
using GalnoRel.Delivery.Ntfy;

namespace GalnoRel.App.Cloud;

/// <summary>
/// The home end of the owner's link, inside the booth: listens for commands sent from a phone,
/// and sends alerts out to every synced phone.
///
/// It sits beside <see cref="RemoteRunner"/> rather than inside it. That one has to agree with a
/// server about versions and about which worker to ring; this one has to agree with a phone about
/// which booth a ring belongs to, which is a thing between the two of them and nobody else.
/// </summary>
public sealed partial class PhoneLinkRunner : IDisposable
{
    /// <summary>The license server that also receives the pushes.</summary>
    private static readonly LicenseClient Worker = new();

    /// <summary>How often the booth says it is still there.</summary>
    internal static readonly TimeSpan WatchEvery = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a booth may go without checking in before an owner's phone is told it is down.
    /// Enough to cover a restart and a brief network dropout without crying wolf. The server's
    /// sweep runs a minute behind this again, so a booth at exactly this age is not yet flagged.
    /// </summary>
    internal const int WatchGraceMinutes = 7;

    private readonly CancellationTokenSource _cts = new();
    private readonly string _boothId;
    private readonly Func<bool> _allowed;
    /// <summary>The license the licence server vouches for: this booth, its number, and its key.</summary>
    private readonly Func<(string BoothId, string MonitorNumber, string Key)?> _pluginKey;
    /// <summary>This booth's licence number, and nothing else: an empty string until sync has paired.</summary>
    private readonly Func<string> _monitorKey;
    private readonly Action<string, string> _log;
    private readonly Func<string> _boothName;
    private readonly Func<IReadOnlyList<OpenSpan>?> _openHours;
    private readonly string _path;
    private PhoneLinkSettings _settings = new();
    private DateTime _settingsWritten = DateTime.MinValue;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _seen = new(StringComparer.Ordinal);
    private Task? _loop;
    private Task? _watch;
    /// <summary>
    /// This is written by the watch task and read by Dispose on another thread.
    /// </summary>
    private volatile bool _watched;
    /// <summary>The push provider's answer, kept so a booth is not signing for one every minute.</summary>
    private (string Token, DateTime When)? _providerToken;

    /// <summary>A checked command from a synced phone, with the phone that sent it.</summary>
    public event Action<RemoteCommand, PairedPhone>? CommandArrived;

    /// <summary>Carries out a command the app let through <see cref="DeliverAsync"/>: set by the app,
    /// which owns what each command does.</summary>
    public Func<PairedPhone, RemoteCommand, Task>? Run { get; set; }

    public PhoneLinkRunner(string boothId, Func<bool> allowed, Func<(string BoothId, string MonitorNumber, string Key)?> pluginKey,
        Action<string, string> log, string? path = null, Func<string>? monitorKey = null,
        Func<string>? boothName = null, Func<IReadOnlyList<OpenSpan>?>? openHours = null)
    {
        _boothId = boothId;
        _boothName = boothName ?? (() => boothId);
        _openHours = openHours ?? (() => null);
        // An empty key is what Serves receives until sync has paired.
        _monitorKey = monitorKey ?? (() => "");
        _allowed = allowed;
        _pluginKey = pluginKey;
        _log = log;
        _path = path ?? PhoneLinkSettings.DefaultPath;
    }

    /// <summary>Turned on and carrying the plugin: otherwise there is nothing to say for it.</summary>
    public bool On => _allowed() && Settings.On && Settings.Serves(_monitorKey());

    /// <summary>
    /// What the phone link last saved, read back whenever the file changes rather than on every
    /// command: the phone link's own runner keeps the file honest, and a copy that has gone stale
    /// is the whole of the bug it is fixed against.
    /// </summary>
    public PhoneLinkSettings Settings
    {
        get
        {
            lock (_gate)
            {
                // A missing file reads as MinValue. Once a file has been loaded, its disappearance
                // still counts as a change and triggers a reload attempt.
                var when = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
                if (when != _settingsWritten)
                {
                    var fresh = PhoneLinkSettings.TryLoad(_path);
                    if (fresh != null)
                    {
                        _settings = fresh;
                        // The stamp only advances on a successful load. A file that fails to load
                        // keeps the previous copy, and the load is tried again on the next read.
                        _settingsWritten = when;
                    }
                }
                return _settings;
            }
        }
    }

    public void EnsureRunning()
    {
        // Once disposed, the runner never starts again. Each of the two tasks is restarted on its
        // own if it has finished.
        if (!On || _cts.IsCancellationRequested) return;
        // Two tasks, not one: the stream is blocked inside a read most of the time, and a watch
        // that had to wait for one would be checking in every few minutes, minutes at a time.
        if (_watch is not { IsCompleted: false }) _watch = Task.Run(WatchAsync);
        if (_loop is { IsCompleted: false }) return;
        _loop = Task.Run(ListenAsync);
    }

    /// <summary>
    /// Tells the server this booth is here whether or not the stream is alive. The stream goes
    /// quiet exactly when nobody is commanding the booth, so going quiet is no sign that it left.
    /// </summary>
    private async Task WatchAsync()
    {
        while (!_cts.IsCancellationRequested && On)
        {
            await CheckInAsync(off: false, _cts.Token);
            await Delay(WatchEvery);
        }
    }

    private async Task CheckInAsync(bool off, CancellationToken ct)
    {
        // With no license, nothing is sent and _watched is left as it was.
        if (_pluginKey() is not { } license) return;
        var phones = Settings.Phones
            .Where(p => p.Hears("problems"))
            .SelectMany(p => p.Targets)
            .DistinctBy(t => t.Token)
            .Select(t => new { t.Token, t.Sandbox })
            .ToList();
        // The booth's hours, so the server knows how long the booth has had to phone in: a booth
        // closed at night or over the weekend is not down because it has not, and ringing over it
        // would wear a phone down on the nights that are not there.
        // On a closing the hours are sent too: the booth has just said when it left.
        var hours = _openHours()
            ?.Select(s => new[] { new DateTimeOffset(s.OpenUtc, TimeSpan.Zero).ToUnixTimeSeconds(),
                                  new DateTimeOffset(s.CloseUtc, TimeSpan.Zero).ToUnixTimeSeconds() });
        var result = await Worker.WatchAsync(license.BoothId, license.MonitorNumber, license.Key,
            _boothId, _boothName(), WatchGraceMinutes, phones, hours, off, ct);
        // Only a successful check-in sets this. A successful closing clears it, so Dispose does
        // not send a second closing.
        if (result.Success) _watched = !off;   // so a booth that never ran one is never told it left
        else if (!off) _log("PhoneApp", "booth-down alerts: " + result.ErrorMessage);
    }

    /// <summary>Where the last number heard from a phone is remembered, so a restart does not read
    /// every command that was ever sent to it again.</summary>
    private string StatePath => Path.Combine(Path.GetDirectoryName(_path)!, "phone-state.json");

    private async Task ListenAsync()
    {
        var wait = TimeSpan.FromSeconds(3);
        while (!_cts.IsCancellationRequested && On)
        {
            var settings = Settings;
            var opened = DateTime.UtcNow;
            var (_, failure) = await NtfyNotifier.ListenAsync(
                settings.Server, settings.Topic, SinceFor(settings.Topic),
                (id, body) =>
                {
                    // The topic captured when the connection opened is used, so the resume point
                    // is saved under the topic that the messages actually came from.
                    Take(id, body, settings.Topic);
                    // Returning false ends this connection. That happens when the topic changes or
                    // the link is turned off, and the next pass reopens with fresh settings.
                    return Settings.Topic == settings.Topic && On;
                },
                _cts.Token);
            if (_cts.IsCancellationRequested) return;
            if (failure != null) _log("PhoneApp", "command stream: " + failure);
            // A connection that lasted at all was working, so the next one starts soon. One that
            // died at once is backed off, so a server that keeps refusing is not hammered.
            wait = DateTime.UtcNow - opened > TimeSpan.FromMinutes(1)
                ? TimeSpan.FromSeconds(3)
                : TimeSpan.FromSeconds(Math.Min(60, wait.TotalSeconds * 2));
            // The backoff runs three seconds, then six, twelve, twenty-four, forty-eight, and is
            // capped at sixty. Any connection that stayed open for more than a minute resets it to
            // three.
            await Delay(wait);
        }
    }

    /// <summary>Where the stream resumes from, and the record of the monitor grants it has sent:
    /// a number already into the server's free sessions needs no second pass through it.</summary>
    private sealed record StreamState(string Topic, string Since, List<string>? Done = null);

    /// <summary>Guards the state file between the stream and deliveries.</summary>
    private readonly object _stateGate = new();

    /// <summary>Where the stream on this topic resumes: the saved mark when it was saved for this
    /// topic, else now, so what earlier runs left on a new topic is not replayed.</summary>
    private string SinceFor(string topic)
    {
        lock (_stateGate)
            return LoadState() is { } state && state.Topic == topic ? state.Since
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Moves the resume point past one message. The record of what was delivered is kept
    /// while the topic stays the same.</summary>
    private void SaveState(string topic, string since)
    {
        lock (_stateGate)
            WriteState(new StreamState(topic, since, LoadState() is { } old && old.Topic == topic ? old.Done : null));
    }

    /// <summary>Adds a command to the record of those delivered. False when it is there already.</summary>
    private bool MarkDelivered(RemoteCommand command)
    {
        lock (_stateGate)
        {
            // With no state saved yet there is no stream to have met it on before.
            if (LoadState() is not { } state) return true;
            var done = state.Done ?? [];
            if (done.Contains(command.Id)) return false;
            // The last two hundred are plenty: an older one is past RemoteControl.MaxAge anyway.
            WriteState(state with { Done = [.. done.TakeLast(199), command.Id] });
            return true;
        }
    }

    private StreamState? LoadState()
    {
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<StreamState>(File.ReadAllText(StatePath)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void WriteState(StreamState state)
    {
        // A mark that can't be saved is kept nowhere: the next start resumes from the last one saved.
        try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!); File.WriteAllText(StatePath, JsonSerializer.Serialize(state)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Hands a command the app has let through to <see cref="Run"/>, once: a command already
    /// delivered, met again on the stream, is not carried out a second time.
    /// </summary>
    public async Task DeliverAsync(RemoteCommand command, PairedPhone phone)
    {
        if (!MarkDelivered(command)) return;
        if (Run is { } run) await run(phone, command);
    }

    /// <summary>Carries out one of the phone link's own commands (<see cref="PhoneLink.PhoneCommands"/>).</summary>
    public (bool Ok, string Message) Apply(RemoteCommand command, PairedPhone phone) => command.Command switch
    {
        "seal-key" => SetSealKey(command, phone),
        "grant" or "revoke" => GrantOrRevoke(command, phone),
        "phone-alerts" => SetAlerts(command, phone),
        _ => (false, "Unknown command."),
    };

    /// <summary>One message off the stream, checked and if it all stands up handed to the app.</summary>
    private void Take(string id, string body, string topic)
    {
        var now = DateTime.UtcNow;
        var commandKey = Settings.CommandKeyBytes;
        // With no command key set, the body is read as plain text. With a key set, a body that
        // does not open becomes null and is dropped.
        var plain = commandKey is null ? body : PhoneLink.OpenCommand(body, commandKey);
        if (commandKey is not null && plain is null)
            _log("PhoneApp", "refused a message not sealed with this booth's key");
        var command = plain is null ? null : PhoneLink.ParseCommand(plain, _boothId, now);
        var fresh = false;
        if (command != null)
        {
            lock (_seen)
            {
                // Ids are kept for twice RemoteControl.MaxAge and then pruned. This keeps the set
                // bounded by the traffic in that span.
                foreach (var old in _seen.Where(s => now - s.Value > RemoteControl.MaxAge * 2)
                    .Select(s => s.Key).ToList()) _seen.Remove(old);
                // Recorded first, so a copy arriving half a second later is heard only once.
                fresh = _seen.TryAdd(command.Command.Id, now);
            }
        }
        // Once the handler has been spoken to, or it will be spoken to again on the next start.
        SaveState(topic, id);
        // Unreadable, refused and duplicate messages only reach here after the resume point has
        // moved past them. A restart therefore never replays them.
        if (command == null || !fresh) return;

        var phone = Settings.Phones.FirstOrDefault(p => p.Id == command.PhoneId);
        if (phone == null || !PhoneLink.Verify(phone, command))
        {
            _log("PhoneApp", "refused " + command.Command.Command + ": " +
                (phone == null ? "not a synced phone" : "the signature did not match"));
            return;
        }
        // This is checked after the resume point is saved. A command that arrives while the booth
        // is not allowed is consumed and never delivered later.
        if (!_allowed()) return;
        // Device is overwritten with the synced phone's own name, so a name carried inside the
        // command cannot stand in for it.
        CommandArrived?.Invoke(command.Command with { Device = phone.Name }, phone);
    }

    /// <summary>
    /// A phone's guest list key, off a sealed command rather than out of the web portal. This is
    /// what makes "send yourself a guest list link" in the app work for a booth at a distance, and
    /// what puts the key in the booth's file so the photo preview can read the source image this
    /// booth keeps for the guest's prints.
    /// </summary>
    private (bool Ok, string Message) SetSealKey(RemoteCommand command, PairedPhone phone)
    {
        var key = GuestList.ParseSealKey(command.Args);
        if (key == null) return (false, "Guest list key not saved. It is not a P-256 key.");
        var found = false;
        try
        {
            PhoneLinkSettings.Update(settings =>
            {
                var target = settings.Phones.FirstOrDefault(p => p.Id == phone.Id);
                if (target != null) { target.SealKey = key; found = true; }
            }, _path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (false, "Not saved. See the booth's log.");
        }
        // found is only set inside the update. A phone that was removed after the command arrived
        // gets this answer.
        if (!found) return (false, "This phone is not synced to the booth any more.");
        return (true, "Guest list key saved.");
    }

    /// <summary>
    /// Where this phone is pushed and what, from its app: the install's token (an empty one turns
    /// that install off), a token it used before, whether the phone's other installs keep theirs,
    /// and the groups it wants (none at all is the defaults).
    /// </summary>
    private (bool Ok, string Message) SetAlerts(RemoteCommand command, PairedPhone phone)
    {
        var request = PhoneLink.ParseAlerts(command.Args);
        if (request == null) return (false, "Notifications not changed. The request could not be read.");
        var found = false;
        try
        {
            PhoneLinkSettings.Update(settings =>
            {
                var target = settings.Phones.FirstOrDefault(p => p.Id == phone.Id);
                if (target == null) return;
                found = true;
                var targets = request.Keeps
                    ? target.Targets.Where(t => t.Token != request.Token && t.Token != request.Remove).ToList()
                    : new List<PushTarget>();
                if (!string.IsNullOrEmpty(request.Token)) targets.Add(new PushTarget(request.Token, request.Sandbox));
                target.PushTargets = targets;
                // The list now holds every target, so the single-token field would only bring one back.
                target.PushToken = null;
                target.Alerts = request.Alerts;
            }, _path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (false, "Not saved. See the booth's log.");
        }
        if (!found) return (false, "This phone is not synced to the booth any more.");
        return (true, string.IsNullOrEmpty(request.Token) ? "Notifications off on this phone." : "Notifications on.");
    }

    /// <summary>
    /// Hands a phone its view, or takes it away again.
    ///
    /// Only those two, and the command must be signed by somebody else: handing a phone its own
    /// view would let a delegate promote itself, and a host may grant but never take away an
    /// owner's phone, or every owner would be one signature away from being removed.
    /// </summary>
    private (bool Ok, string Message) GrantOrRevoke(RemoteCommand command, PairedPhone from)
    {
        var grant = command.Command == "grant" ? PhoneLink.ParseGrant(command.Args) : null;
        var revoke = command.Command == "revoke" ? PhoneLink.ParseRevoke(command.Args) : null;
        if (grant == null && revoke == null) return (false, "Not changed. The request could not be read.");
        // Perms of null marks an owner's phone, and only an owner's phone may grant or revoke.
        if (from.Perms != null) return (false, "Not allowed for " + from.Name + ".");
        // The self check compares a grant's key with the sender's public key, and a revoke's id
        // with the sender's id.
        if (grant?.Key == from.PublicKey || revoke == from.Id)
            return (false, "A phone can't change its own access. Use another owner's phone.");
        var result = "";
        try
        {
            PhoneLinkSettings.Update(settings =>
            {
                if (grant != null)
                {
                    // Phones are matched by public key, so a repeated grant updates the existing
                    // entry in place. A new phone gets an id derived from that key.
                    var target = settings.Phones.FirstOrDefault(p => p.PublicKey == grant.Key);
                    if (target == null)
                    {
                        target = new PairedPhone
                        {
                            Id = PhoneLink.PhoneIdFor(grant.Key), PublicKey = grant.Key,
                            PairedUtc = DateTime.UtcNow, GrantedBy = from.Id,
                        };
                        settings.Phones.Add(target);
                    }
                    // The phone this one is replacing kept a view the granting phone may never have
                    // met, so the look-up has to be dropped or its alerts keep arriving after the
                    // view moved: the one way this could stop working is being wrong about which
                    // view a phone has.
                    var previous = target.ViewKey;
                    if (previous != null && previous != grant.ViewKey) settings.DroppedViews.Add(previous);
                    target.Name = grant.Name;
                    target.Perms = grant.Perms;
                    target.ViewKey = grant.ViewKey;
                    target.FreePerMonth = grant.FreePerMonth;
                    target.FreePromos = grant.Promos;
                    // A view that is granted again comes off the dropped list, so its alerts are
                    // heard once more.
                    if (grant.ViewKey != null) settings.DroppedViews.Remove(grant.ViewKey);
                    result = grant.Perms == null ? grant.Name + " can run this booth as an owner."
                        : grant.Name + " can see this booth" +
                          (grant.Perms.Count == 0 ? "." : " and: " + string.Join(", ", grant.Perms) + ".");
                }
                else
                {
                    var target = settings.Phones.FirstOrDefault(p => p.Id == revoke);
                    // An unknown id still comes back with Ok set, carrying this message.
                    if (target == null) { result = "That phone is not on this booth."; return; }
                    settings.Phones.Remove(target);
                    var key = target.ViewKey;
                    if (key != null) settings.DroppedViews.Add(key);
                    result = target.Name + " removed.";
                }
            }, _path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (false, "Not saved. See the booth's log.");
        }
        return (true, result);
    }

    /// <summary>
    /// Counts one free session against a phone's share, in the booth's own file rather than the
    /// server's ledger.
    ///
    /// That matters across two owners: each of them pays their own phone bill, so each of them has
    /// to be able to count. The server comes back for the whole picture when a person is looking
    /// at it, because only it knows what the number shared up to.
    /// </summary>
    public void RecordFree(string phoneId, string pool)
    {
        try
        {
            PhoneLinkSettings.Update(settings =>
            {
                var phone = settings.Phones.FirstOrDefault(p => p.Id == phoneId);
                // A phone that was removed before the count lands records nothing.
                if (phone == null) return;
                // Sessions older than four hundred days are dropped before the new one is added.
                var now = DateTime.UtcNow;
                var cutoff = now.AddDays(-400).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                // A UTC time in the "o" format is a fixed-width string, so ordinal order matches
                // time order. An entry at exactly the cutoff is longer because of its "|pool"
                // suffix, so it is kept.
                phone.FreeUsed = (phone.FreeUsed ?? []).Where(used => string.CompareOrdinal(used, cutoff) > 0).ToList();
                phone.FreeUsed.Add(now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" + pool);
            }, _path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("PhoneApp", "a free session was not counted: " + e.Message);
        }
    }

    /// <summary>
    /// Sends an alert. Fire and forget: the owner's machine finding out promptly is what the link
    /// is for, and whether it has yet is not worth a dialog box in the booth.
    /// </summary>
    public void Push(string group, string title, string body) => Push(group, title, body, except: null);

    /// <summary>
    /// Sends an alert to every phone that hears the group, except the one named.
    /// </summary>
    public void Push(string group, string title, string body, string? except)
    {
        if (!On) return;
        // The sending phone can be left out with except. The list is a snapshot taken before the
        // background send starts.
        var phones = Settings.Phones.Where(p => p.Hears(group) && p.Id != except).ToList();
        if (phones.Count == 0) return;
        // One payload is built once and shared by every target.
        var payload = PhoneLink.PushPayload(title, body, _boothId, group);
        _ = Task.Run(async () =>
        {
            foreach (var (phone, target) in phones.SelectMany(
                p => p.Targets.Select(t => (phone: p, target: t))))
            {
                // Only BadProviderToken loops again, and only once, with a freshly fetched
                // provider token. Every other outcome moves on to the next target.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    var provider = await ProviderTokenAsync(fresh: attempt > 0);
                    // With no provider token, the remaining targets are abandoned as well, not
                    // just this one.
                    if (provider == null) return;
                    var outcome = await Delivery.Apns.ApnsClient.SendAsync(
                        provider, target.Token, target.Sandbox, "com.alnevel.boothmonitor",
                        payload, _cts.Token);
                    if (outcome == Delivery.Apns.ApnsOutcome.BadProviderToken) continue;
                    if (outcome == Delivery.Apns.ApnsOutcome.BadToken) ForgetToken(phone.Id, target.Token);
                    else if (outcome == Delivery.Apns.ApnsOutcome.Failed)
                        _log("PhoneApp", "notification to " + phone.Name + " did not send: " +
                            Delivery.Apns.ApnsClient.LastError);
                    break;
                }
            }
        });
    }

    /// <summary>
    /// The worker's answer, taken from the licence server over the plugin's own key and kept for a
    /// while. The booth has no secret of its own to mint with; it has a key that both it and the
    /// worker already trust, which is the only reason it can ask for a notification at all.
    /// </summary>
    private async Task<string?> ProviderTokenAsync(bool fresh)
    {
        // A cached token is reused for thirty-five minutes unless a fresh one is asked for.
        if (!fresh && _providerToken is { } cached &&
            DateTime.UtcNow - cached.When < TimeSpan.FromMinutes(35)) return cached.Token;
        if (_pluginKey() is not { } license) return null;
        var result = await Worker.PushTokenAsync(license.BoothId, license.MonitorNumber, license.Key, _cts.Token);
        if (!result.Success || string.IsNullOrEmpty(result.Token))
        {
            _log("PhoneApp", "no notification sign-in: " + (result.ErrorMessage ?? "no token"));
            return null;
        }
        // The cache is written only on success, so a failure leaves the previous token in place.
        _providerToken = (result.Token, DateTime.UtcNow);
        return result.Token;
    }

    /// <summary>Apple refused this one, so it will say the same thing next time: taken.</summary>
    private void ForgetToken(string phoneId, string token)
    {
        try
        {
            PhoneLinkSettings.Update(settings =>
            {
                var phone = settings.Phones.FirstOrDefault(p => p.Id == phoneId);
                if (phone == null) return;
                phone.PushTargets = phone.Targets.Where(t => t.Token != token).ToList();
                // The token is removed both from the list and from the single-token field, so
                // neither one brings it back.
                phone.PushToken = null;
            }, _path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private async Task Delay(TimeSpan wait)
    {
        // Cancellation is swallowed here, which lets each loop find the cancelled token on its
        // next check and exit.
        try { await Task.Delay(wait, _cts.Token); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        // A short one, not the watch's half-life: the booth owner just chose to stop it, and the
        // number is the server's to stop serving. Held back only if that cannot be sent, and that
        // is no better next time. Bounded, so it cannot stall the app owner trying to close.
        if (_watched)
            try
            {
                using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The closing check-in needs its own token because _cts is already cancelled. The
                // wait is capped at three seconds.
                Task.Run(() => CheckInAsync(off: true, quick.Token)).Wait(TimeSpan.FromSeconds(3));
            }
            catch (AggregateException) { }
    }
}
