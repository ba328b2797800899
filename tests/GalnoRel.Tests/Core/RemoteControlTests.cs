/*
 * Builds command bodies the way a monitor posts them and runs them through RemoteControl's
 * parsing, signature checking and topic rules, and through SignedCommandGuard's lockout. Posted
 * writes the JSON with the send time as Unix milliseconds. SignedBody first signs an unsigned
 * RemoteCommand with the PIN, monitor key and booth, then posts it with that signature. All times
 * come from the fixed Now, so every age check gives the same result on every run.
 */
using System.Text.Json;
using GalnoRel.Core.Cloud;

namespace GalnoRel.Tests.Core;

public class RemoteControlTests
{
    private const string Pin = "24681357", MonitorKey = "monitor-key", Booth = "booth-1";
    private static readonly DateTime Now = new(2026, 12, 14, 18, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// args and sig default to null, so unsigned bodies such as "pause" can be built too.
    /// </summary>
    private static string Posted(string id, string cmd, DateTime sent, string? args = null, string? sig = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["id"] = id, ["booth"] = Booth, ["cmd"] = cmd,
            ["at"] = new DateTimeOffset(sent).ToUnixTimeMilliseconds(),
            ["args"] = args, ["sig"] = sig,
        });

    private static string SignedBody(string id, DateTime sent, string args)
    {
        // The signature is computed over the command without a signature and then placed in "sig".
        // Verify must rebuild the same input from the parsed command.
        var unsigned = new RemoteCommand(id, Booth, RemoteControl.SetPrices, sent, args);
        return Posted(id, RemoteControl.SetPrices, sent, args, RemoteControl.Signature(Pin, MonitorKey, Booth, unsigned));
    }

    [Fact]
    public void A_signed_command_is_read_and_verified()
    {
        // The command is sent one minute before Now, which is within MaxAge, so Parse accepts it.
        RemoteCommand? command = RemoteControl.Parse(SignedBody("c1", Now.AddMinutes(-1), "{\"strip\":8}"), Booth, Now);

        Assert.NotNull(command);
        Assert.Equal(RemoteControl.SetPrices, command.Command);
        Assert.True(RemoteControl.Verify(Pin, MonitorKey, Booth, command));
        // Verify fails with a wrong PIN, or when only Args differ (changed through a with
        // expression), so the signature covers the arguments.
        Assert.False(RemoteControl.Verify("99999999", MonitorKey, Booth, command));
        Assert.False(RemoteControl.Verify(Pin, MonitorKey, Booth, command with { Args = "{\"strip\":0}" }));
    }

    [Fact]
    public void A_command_replayed_after_its_window_or_for_another_booth_is_refused()
    {
        string body = SignedBody("c1", Now, "{}");

        // The same signed body is refused one second past MaxAge and for another booth id.
        Assert.Null(RemoteControl.Parse(body, Booth, Now + RemoteControl.MaxAge + TimeSpan.FromSeconds(1)));
        Assert.Null(RemoteControl.Parse(body, "booth-2", Now));
        // An id containing '|' and an unknown command name are both refused at parse time. An
        // unsigned "pause" still parses, because Parse does not check signatures.
        Assert.Null(RemoteControl.Parse(Posted("c|2", "pause", Now), Booth, Now));
        Assert.Null(RemoteControl.Parse(Posted("c3", "format-disk", Now), Booth, Now));
        Assert.NotNull(RemoteControl.Parse(Posted("c4", "pause", Now), Booth, Now));
    }

    [Fact]
    public void The_guard_locks_signed_commands_out_after_five_bad_signatures()
    {
        var guard = new SignedCommandGuard();
        // Tries - 1 bad signatures leave the guard open. The next one locks it.
        for (int i = 0; i < SignedCommandGuard.Tries - 1; i++) guard.Bad(Now);
        Assert.False(guard.LockedOut(Now));

        guard.Bad(Now);

        // The lock still holds 29 minutes later and is gone exactly LockFor after the last bad
        // signature.
        Assert.True(guard.LockedOut(Now.AddMinutes(29)));
        Assert.False(guard.LockedOut(Now + SignedCommandGuard.LockFor));
    }

    [Fact]
    public void A_short_pin_keeps_its_topic_but_never_signs()
    {
        var command = new RemoteCommand("c1", Booth, RemoteControl.SetPrices, Now, "{}",
            RemoteControl.Signature("1234", MonitorKey, Booth, new RemoteCommand("c1", Booth, RemoteControl.SetPrices, Now, "{}")));

        // A four-digit PIN still gives a topic starting with "vb-", but Verify refuses it even
        // when the signature was made with that same PIN.
        Assert.StartsWith("vb-", RemoteControl.Topic("1234", MonitorKey, Booth));
        Assert.False(RemoteControl.Verify("1234", MonitorKey, Booth, command));
        // Even with a full PIN, ServerFor returns null when the booth is not licensed.
        Assert.Null(RemoteControl.ServerFor(new GalnoRel.Core.Models.MonitorSettings { RemoteControlPin = Pin }, MonitorKey, licensed: false));
    }
}
