using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GalnoRel.Core.Cloud;
using GalnoRel.Delivery.Ntfy;

namespace GalnoRel.App.Cloud;

/// <summary>
/// Pairs an iPhone with this PC. The phone needs to know this booth's monitor
/// key and public address, and the booth needs to know the phone's public
/// key, so the two swap over the cloud server with a number the owner reads
/// from one screen to the other. Nothing is added until the owner has seen
/// the number on the phone too, so a passer-by on the right topic cannot
/// pair themselves.
/// </summary>
public static class PhoneSync
{
    public sealed record Booth(string Id, string Name, byte[] Key,
        string PublicBaseUrl, string MonitorKey, string? PairId = null);

    public static async Task<PairedPhone?> RunAsync(string server, Booth booth,
        string settingsPath, Action<string> show, CancellationToken ct,
        string? qrSecret = null, Func<string, Task<bool>>? allow = null)
    {
        // The topic doubles as the password to ask, so its written form has
        // to follow the phone's case rules: lower only.
        var pair = (booth.PairId ?? booth.Id).ToLowerInvariant();
        var topic = PhoneLink.PairTopic(booth.Key, pair);
        // Starting from now means messages left on the topic by earlier runs are not replayed. The
        // listener hands back a new mark after each connection, so a reconnect resumes from there.
        var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The writer is never completed, so the read loop below ends only through cancellation or
        // a return.
        var inbox = Channel.CreateUnbounded<PairMessage>();

        var via = server == "https://ntfy.sh" ? ""
            : " Under Advanced in the app, set the command server to " + server + ".";
        show((qrSecret == null ? "Waiting for a phone. " : "Waiting for a phone. Scan the code with the Booth Monitor app, or ")
             + "in the app tap +, enter " + (booth.PairId ?? booth.Id)
             + " and the PIN, then tap Sync." + via);

        // This is linked so the finally block can stop the listener once a phone is returned, not
        // only when the caller cancels.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var listening = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var (newSince, error) = await NtfyNotifier.ListenAsync(server, topic, since,
                    (_, body) =>
                    {
                        var message = PhoneLink.ParsePair(body);
                        // Only hello and join messages for this booth's lower-cased pair id reach
                        // the inbox.
                        if (message?.Booth?.ToLowerInvariant() == pair
                            && message.Type is "hello" or "join")
                            inbox.Writer.TryWrite(message);
                        return true;
                    }, stop.Token);
                since = newSince;
                if (error != null)
                {
                    // After a failed connection, wait five seconds before listening again.
                    // Cancelling ends the wait quietly, and then the loop exits.
                    try { await Task.Delay(TimeSpan.FromSeconds(5), stop.Token); }
                    catch (OperationCanceledException) { }
                }
            }
        });

        try
        {
            string? nonce = null, code = null, name = null;
            var wrong = 0;
            try
            {
                await foreach (var message in inbox.Reader.ReadAllAsync(stop.Token))
                {
                    // A later hello replaces the nonce and code, so a join answering an earlier
                    // hello is dropped below.
                    if (message.Type == "hello")
                    {
                        nonce = message.Nonce;
                        name = message.Name;
                        code = PhoneLink.NewCode();
                        show($"{name} wants to sync. Enter this number on the phone: {code[..3]} {code[3..]}");
                        continue;
                    }

                    // A join is ignored until a hello has set the code, even when it carries the
                    // QR secret.
                    if (message.Nonce != nonce || code == null || message.Key == null)
                        continue;

                    // The number on the booth screen, or the one in the QR
                    // code. Both change when sync is pressed again. Comparing
                    // against the code in the QR lets a phone pair the moment
                    // it scans it, without a second number read off the PC.
                    var matched = PhoneLink.CheckJoin(booth.Key, pair, message.Nonce!,
                            code, message.Key, message.Proof) ? code
                        : qrSecret != null && PhoneLink.CheckJoin(booth.Key, pair, message.Nonce!,
                            qrSecret, message.Key, message.Proof) ? qrSecret : null;
                    if (matched == null)
                    {
                        // The count is not reset by a new hello, so three misses in the whole run
                        // end it.
                        var last = ++wrong >= 3;
                        await NtfyNotifier.PostAsync(server, topic, PhoneLink.PairJson(new PairMessage(
                            "refuse", message.Nonce, pair, null, null, null, null,
                            last ? "Wrong number three times. Press Pair a phone in Studio"
                                   + " to try again."
                                : "That is not the number on the booth. Try again.")), ct);
                        if (last)
                        {
                            show("A wrong number was entered three times. Press Pair a phone to try again.");
                            return null;
                        }
                        show($"{name} entered a wrong number. The number is still {code[..3]} {code[3..]}.");
                        continue;
                    }

                    // Scanned in Studio, so whoever is holding this screen is
                    // standing at the booth and can be asked before joining.
                    if (matched == qrSecret && allow != null
                        && !await allow(name ?? message.Name ?? "A phone"))
                    {
                        await NtfyNotifier.PostAsync(server, topic, PhoneLink.PairJson(new PairMessage(
                            "refuse", message.Nonce, pair, null, null, null, null,
                            "The booth said no. Ask someone at the booth to press Allow.")), ct);
                        show($"{name} was not allowed. Press Pair a phone to try again.");
                        return null;
                    }

                    var phone = new PairedPhone
                    {
                        Id = PhoneLink.NewPhoneId(),
                        Name = name ?? message.Name ?? "iPhone",
                        PublicKey = message.Key,
                        PairedUtc = DateTime.UtcNow
                    };

                    // An existing topic and command key are kept. The server is replaced only when
                    // it is empty or no phone is saved yet. Re-pairing the same key replaces the
                    // old entry instead of adding a duplicate.
                    var settings = PhoneLinkSettings.Update(s =>
                    {
                        if (s.Topic.Length == 0) s.Topic = PhoneLink.NewTopic();
                        if (s.CommandKey.Length == 0) s.CommandKey = PhoneLink.NewCommandKey();
                        if (s.Server.Length == 0 || s.Phones.Count == 0) s.Server = server;
                        s.MonitorKey = booth.MonitorKey;
                        s.Phones.RemoveAll(p => p.PublicKey == phone.PublicKey);
                        s.Phones.Add(phone);
                    }, settingsPath);

                    var welcome = new PhoneWelcome(booth.Id, booth.Name,
                        booth.PublicBaseUrl.Trim().TrimEnd('/'),
                        booth.MonitorKey, settings.Server, settings.Topic, phone.Id,
                        settings.CommandKey);
                    // The welcome is sealed with this message's nonce and the secret that matched.
                    var delivered = await NtfyNotifier.PostAsync(server, topic,
                        PhoneLink.PairJson(new PairMessage("welcome", message.Nonce,
                            pair, null, null, null,
                            PhoneLink.SealWelcome(booth.Key, message.Nonce, matched,
                                welcome), null)), ct);

                    // The phone stays saved even if the welcome was not delivered.
                    show(delivered ? $"{phone.Name} is synced. The booth takes its commands once it runs."
                        : $"{phone.Name} is saved, but the answer did not reach it. "
                          + "Check this PC's internet, remove it and sync again.");
                    return phone;
                }
            }
            catch (OperationCanceledException) { }

            // Reached only when the caller cancels.
            show("Syncing stopped. No phone was added.");
            return null;
        }
        finally
        {
            stop.Cancel();
            // This waits for the listener to finish. ContinueWith swallows its fault or
            // cancellation so the finally block never throws.
            await listening.ContinueWith(_ => { });
        }
    }
}
