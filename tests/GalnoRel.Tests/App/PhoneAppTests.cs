/*
 * Tests the phone link over an ntfy stream served by a local server: pairing a phone that scans
 * the booth's QR code, carrying out signed commands only from paired phones and only once, and
 * owner-level grant, revoke and alert settings. PhoneSide acts as the phone: it builds join
 * messages and sealed commands, and it opens the booth's welcome with its own derived key. Each
 * stream is served once and later polls get an empty reply, so every message is read one time, and
 * any second handling has to come through a direct delivery.
 */
using System.Text.Json;
using GalnoRel.App.Cloud;
using GalnoRel.Core.Cloud;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.App;

public sealed class PhoneAppTests
{
    /// <summary>
    /// Commands carry this booth id, and ParseCommand is given it to check against.
    /// </summary>
    private const string Booth = "b-0123456789";

    /// <summary>ntfy's stream: one JSON line per note.</summary>
    private static string Stream(params string[] messages) => string.Join("\n",
        messages.Select((m, i) => JsonSerializer.Serialize(new { id = "m" + (i + 1), @event = "message", message = m })));

    /// <summary>
    /// Polls every 50 ms for up to about ten seconds, because the link works on background tasks.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task A_phone_that_scans_the_code_is_paired_and_opens_its_welcome()
    {
        using var folder = new TempFolder();
        using var phone = new PhoneSide();
        // The phone side gets the booth name in different letter case and pairing still succeeds,
        // so the name is matched regardless of case.
        byte[] boothKey = PhoneLink.DeriveKey("2468", "nsu-booth");
        byte[] phoneKey = PhoneSide.KeyFor("2468", "NSU-Booth");
        // The topic both sides post to comes from the phone key and the booth name. The QR secret
        // is the code a phone must send back to be accepted.
        string topic = PhoneSide.TopicFor(phoneKey, "nsu-booth"), secret = PhoneLink.NewQrSecret();
        bool served = false;
        using var ntfy = new StandInServer(request =>
        {
            // Posts are acknowledged. The first GET returns the whole stream and every later GET
            // gets an empty body.
            if (request.Method == "POST" || served) return new StandInReply(200, "");
            served = true;
            // The stream holds a hello that names the phone, a join with a wrong code, and then a
            // join with the QR secret.
            return new StandInReply(200, Stream(PhoneSide.Hello("nsu-booth", "n1", "Ana's iPhone"),
                phone.Join(phoneKey, "nsu-booth", "n1", "000000"),
                phone.Join(phoneKey, "nsu-booth", "n1", secret)));
        });
        var shown = new List<string>();
        string path = folder.Combine("phone-app.json");

        // RunAsync posts a refusal for the wrong code and a sealed welcome for the right one, then
        // returns the paired phone.
        var paired = await PhoneSync.RunAsync(ntfy.BaseUrl, new PhoneSync.Booth(Booth, "Lobby", boothKey,
            "https://photos.test/", "monitorkey", "NSU-Booth"), path, shown.Add, CancellationToken.None, secret);

        var posts = ntfy.Requests.Where(r => r.Method == "POST").ToList();
        // The first post, the refusal, goes to the topic derived from the phone key.
        Assert.Equal("/" + topic, posts[0].PathAndQuery);
        Assert.Contains("not the number on the booth", posts[0].Text);
        // The welcome opens only with the matching secret. With the wrong code it gives null, as
        // checked below.
        var welcome = PhoneSide.OpenWelcome(phoneKey, "n1", secret, posts[1].Text)!.Value;
        var settings = PhoneLinkSettings.Load(path);
        Assert.Equal(phone.PublicKey, paired!.PublicKey);
        Assert.Equal([paired.Id], settings.Phones.Select(p => p.Id));
        Assert.Equal(paired.Id, welcome.GetProperty("phoneId").GetString());
        Assert.Equal(settings.Topic, welcome.GetProperty("topic").GetString());
        Assert.Equal(settings.CommandKey, welcome.GetProperty("commandKey").GetString());
        // The trailing slash of the public base URL is dropped in the welcome.
        Assert.Equal("https://photos.test", welcome.GetProperty("publicBaseUrl").GetString());
        Assert.Null(PhoneSide.OpenWelcome(phoneKey, "n1", "000000", posts[1].Text));
        Assert.Contains(shown, s => s.Contains("Ana's iPhone is synced"));
    }

    [Fact]
    public async Task Only_a_command_signed_by_a_paired_phone_is_carried_out_and_only_once()
    {
        using var folder = new TempFolder();
        using var owner = new PhoneSide();
        using var stranger = new PhoneSide();
        // A random 32-byte command key seals every command in this test.
        byte[] commandKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var now = DateTime.UtcNow;
        string good = owner.Command(commandKey, "p-1", Booth, "pause", null, now, "c1");
        // Flipping the last byte of a sealed command makes it fail to open with the key, which is
        // logged as not sealed with this booth's key.
        byte[] bent = PhoneLink.FromBase64Url(owner.Command(commandKey, "p-1", Booth, "resume", null, now, "c2"));
        bent[^1] ^= 1;
        // Five messages, m1 to m5: a valid pause, a damaged resume, a restart signed by a stranger
        // under the owner's id, a restart from an unknown phone id, and the valid pause again.
        string stream = Stream(good, PhoneLink.ToBase64Url(bent),
            stranger.Command(commandKey, "p-1", Booth, "restart", null, now, "c3"),
            stranger.Command(commandKey, "p-9", Booth, "restart", null, now, "c4"),
            good);
        bool served = false;
        using var ntfy = new StandInServer(_ =>
        {
            if (served) return new StandInReply(200, "");
            served = true;
            return new StandInReply(200, stream);
        });
        string path = folder.Combine("phone-app.json");
        // The settings on disk list one paired phone, p-1, with the owner's public key, and the
        // runner loads them from this path.
        new PhoneLinkSettings
        {
            Topic = "vc-test", Server = ntfy.BaseUrl, CommandKey = Convert.ToBase64String(commandKey),
            Phones = [new PairedPhone { Id = "p-1", Name = "Owner", PublicKey = owner.PublicKey }],
        }.Save(path);
        var log = new List<string>();
        var carried = new List<(string Phone, string Command)>();
        // The log callback is called from the runner's background work, so it takes a lock.
        using var runner = new PhoneLinkRunner(Booth, () => true, () => null, (_, text) => { lock (log) log.Add(text); }, path);
        runner.Run = (phone, command) => { lock (carried) carried.Add((phone.Name, command.Command + "|" + command.Device)); return Task.CompletedTask; };
        // What the booth does once the phone plugin lets a command through.
        runner.CommandArrived += (command, phone) => _ = runner.DeliverAsync(command, phone);

        runner.EnsureRunning();
        // Three rejections get logged. The extra 300 ms lets any late action, such as the repeated
        // pause, land before the asserts.
        await Until(() => { lock (log) return log.Count >= 3; });
        await Task.Delay(300);

        // Only the first pause ran; the same command arriving again as m5 was not carried out.
        Assert.Equal([("Owner", "pause|Owner")], carried);
        Assert.Contains(log, l => l.Contains("not sealed with this booth's key"));
        Assert.Contains(log, l => l.Contains("restart: the signature did not match"));
        Assert.Contains(log, l => l.Contains("restart: not a synced phone"));
        // The stream position saved in phone-state.json reached m5, the id of the last message
        // read.
        Assert.Contains("\"Since\":\"m5\"", File.ReadAllText(folder.Combine("phone-state.json")));
        // Delivering the same command again directly is also refused, so the once-only check
        // depends on the command itself and not on the stream position.
        var replay = PhoneLink.ParseCommand(PhoneLink.OpenCommand(good, commandKey)!, Booth, DateTime.UtcNow)!;
        await runner.DeliverAsync(replay.Command, runner.Settings.Phones[0]);
        Assert.Single(carried);
    }

    [Fact]
    public void An_owner_grants_and_revokes_other_phones_and_a_phone_sets_its_own_alerts()
    {
        using var folder = new TempFolder();
        using var helper = new PhoneSide();
        string path = folder.Combine("phone-app.json");
        var owner = new PairedPhone { Id = "p-1", Name = "Owner", PublicKey = "owner-key" };
        new PhoneLinkSettings { Topic = "vc-test", Server = "http://127.0.0.1:9", Phones = [owner] }.Save(path);
        using var runner = new PhoneLinkRunner(Booth, () => true, () => null, (_, _) => { }, path);
        // Builds a command with id c for this booth, stamped now, with the serialized arguments as
        // its payload.
        RemoteCommand Sent(string command, object args) => new("c", Booth, command, DateTime.UtcNow, JsonSerializer.Serialize(args));

        // The owner grants a new phone two permissions. Its id comes from its public key, and the
        // view key stays with its record.
        var granted = runner.Apply(Sent("grant", new { key = helper.PublicKey, name = "Tech", perms = new[] { "paper", "alerts" }, viewKey = "view-1" }), owner);
        var tech = runner.Settings.Phones.Single(p => p.Name == "Tech");
        // Tech has no permission to revoke, so the refusal names it.
        var refused = runner.Apply(Sent("revoke", new { id = "p-1" }), tech);
        // A phone sets its own push target and alert groups: here one target that hears only
        // problems.
        var alerts = runner.Apply(Sent("phone-alerts", new { token = "apns-1", sandbox = true, alerts = new[] { "problems" }, remove = "", keeps = true }), tech);
        tech = runner.Settings.Phones.Single(p => p.Name == "Tech");

        Assert.Equal((true, "Tech can see this booth and: paper, alerts."), granted);
        Assert.Equal(PhoneLink.PhoneIdFor(helper.PublicKey), tech.Id);
        Assert.Equal((false, "Not allowed for Tech."), refused);
        Assert.True(alerts.Ok);
        Assert.Equal([new PushTarget("apns-1", true)], tech.Targets);
        Assert.True(tech.Hears("problems"));
        Assert.False(tech.Hears("sales"));

        // Revoking Tech leaves only the owner and moves Tech's view key into DroppedViews.
        Assert.True(runner.Apply(Sent("revoke", new { id = tech.Id }), owner).Ok);
        Assert.Equal(["p-1"], runner.Settings.Phones.Select(p => p.Id));
        Assert.Equal(["view-1"], runner.Settings.DroppedViews);
    }
}
