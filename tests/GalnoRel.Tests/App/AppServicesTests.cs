/*
 * Exercises the App services that run without WPF, using temporary folders, a local HTTP server
 * and a bare TCP listener. It covers licence activation through the machine identity reader and
 * the licence client, and how the identity reader treats unreadable or placeholder parts. It also
 * covers the internet monitor's change events and timeouts, and the restart limit, whose count
 * lives in a file shared between instances.
 */
using System.Net;
using GalnoRel.App;
using GalnoRel.Core.Licensing;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.App;

/// <summary>The App's own services that don't need WPF: the licence at start, the internet monitor, the restart limit.</summary>
public class AppServicesTests
{
    [Fact]
    public async Task The_licence_at_start_reads_this_machine_and_stays_in_trial_when_the_server_refuses()
    {
        using var temp = new TempFolder();
        // Every request gets a 403 with an error body, so activation has to fail and pass the
        // server's message on to the caller.
        using var server = new StandInServer(_ => new StandInReply(403, "{\"error\":\"That key is not valid.\"}"));
        // Composed as the App composes it: the machine's own identity reader and the licence client.
        var license = new LicenseService(new MachineIdentityReader(), new LicenseClient(server.BaseUrl),
            tokenPath: temp.Combine("license.token"), refreshStatePath: temp.Combine("refresh.json"),
            witness: new ClockWitness(temp.Combine("clock.json")));

        var (ok, message) = await license.ActivateAsync("VB-AAAA-BBBB-CCCC");

        Assert.False(ok);
        Assert.Contains("not valid", message);
        // A refused key leaves the state in trial with the watermark on, and the single recorded
        // request shows the client sent the key only once.
        Assert.Equal(LicenseStatus.Trial, license.State.Status);
        Assert.True(license.State.IsWatermarked);
        Assert.Single(server.Requests);
    }

    [Fact]
    public void A_machine_part_that_cannot_be_read_or_is_a_placeholder_counts_as_missing()
    {
        // The three delegates feed the reader in order: motherboard UUID, machine GUID, volume
        // serial. The all-F UUID and the throwing read both become null, and the serial comes back
        // trimmed.
        var identity = new MachineIdentityReader(
            () => "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            () => throw new UnauthorizedAccessException("registry closed"),
            () => "  1A2B-3C4D ").Read();

        Assert.Null(identity.MotherboardUuid);
        Assert.Null(identity.MachineGuid);
        Assert.Equal("1A2B-3C4D", identity.VolumeSerial);
        // Each missing part shows in the fingerprint as eight dashes followed by a dot, so two
        // missing parts make the fingerprint start with two such groups.
        Assert.StartsWith("--------.--------.", MachineFingerprint.Compute(identity));

        // This UUID placeholder is treated as missing as well, while other GUID text passes
        // through even when short, and a null serial is accepted.
        var zeros = new MachineIdentityReader(() => "00000000-0000-0000-0000-000000000000", () => "guid", () => null).Read();
        Assert.Null(zeros.MotherboardUuid);
        Assert.Equal("guid", zeros.MachineGuid);
    }

    [Fact]
    public void The_internet_monitor_reports_the_line_going_down_and_coming_back_once_each()
    {
        var up = true;
        // The reply reads the captured up flag on each request, so flipping the flag between
        // probes switches the server between 200 and 503.
        using var server = new StandInServer(_ => new StandInReply(up ? 200 : 503, "Microsoft Connect Test", "text/plain"));
        using var monitor = new InternetMonitor(new Uri(server.BaseUrl + "/connecttest.txt"), Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        var changes = new List<bool>();
        // The handler records the down flag. The first answer reports up as false because the
        // monitor had not answered before, the first failure reports true, and a repeated failure
        // raises nothing.
        monitor.Changed += (_, down) => changes.Add(down);

        Assert.True(monitor.AnswersNow(TimeSpan.FromSeconds(5)));
        Assert.True(monitor.HasAnswered);
        up = false;
        Assert.False(monitor.AnswersNow(TimeSpan.FromSeconds(5)));
        Assert.False(monitor.AnswersNow(TimeSpan.FromSeconds(5)));
        Assert.True(monitor.IsDown);
        up = true;
        monitor.AnswersNow(TimeSpan.FromSeconds(5));

        // Four probes gave three events: up, down, up. The second probe during the outage was not
        // a change, so it raised no event.
        Assert.Equal([false, true, false], changes);
        Assert.False(monitor.IsDown);
    }

    [Fact]
    public void A_line_that_does_not_answer_in_time_counts_as_down()
    {
        // Port 0 lets the OS choose a free port. The listener completes the TCP handshake but
        // nothing ever reads or writes, so the HTTP request hangs.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start(); // accepts the connection but never answers
        try
        {
            using var monitor = new InternetMonitor(new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"), Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Only the 300 ms limit passed to AnswersNow ends the wait, so a hung request has to
            // read as down instead of blocking.
            Assert.False(monitor.AnswersNow(TimeSpan.FromMilliseconds(300)));
            Assert.True(monitor.IsDown);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void Restarts_are_limited_across_processes_and_allowed_again_later()
    {
        using var temp = new TempFolder();
        var path = temp.Combine("restarts.txt");
        var start = new DateTime(2026, 12, 14, 20, 0, 0, DateTimeKind.Utc);

        // Each take uses a fresh RestartLimit on the same path, so the count has to come from the
        // file and not from instance memory. Takes at minutes 0, 1 and onward up to MaxRestarts
        // all succeed.
        for (int i = 0; i < RestartLimit.MaxRestarts; i++)
            Assert.True(new RestartLimit(path).TryTake(start.AddMinutes(i)));
        // A new process reads the same file: one more within the span is refused.
        Assert.False(new RestartLimit(path).TryTake(start.AddMinutes(5)));
        // Once the first has left the span there is room for one.
        Assert.True(new RestartLimit(path).TryTake(start + RestartLimit.Span + TimeSpan.FromSeconds(1)));
        // The slot freed when the first take left the span is already used, and the later takes
        // are still inside the span, so this one is refused.
        Assert.False(new RestartLimit(path).TryTake(start + RestartLimit.Span + TimeSpan.FromSeconds(2)));
    }
}
