/*
 * Checks how the licence service chooses between trial, licensed, grace, expired and revoked.
 * LicenseService is built from a fixed machine identity and a client pointed at a local server
 * that refuses every key. Its token, refresh and clock files sit in a temp folder, so nothing
 * outside the test is read or written. The pure rules are tested directly through LicenseGate,
 * MachineFingerprint and ClockWitness.
 */
using System.Text;
using GalnoRel.Core.Licensing;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class LicensingTests
{
    /// <summary>
    /// Returns the same identity on every read, so fingerprints repeat.
    /// </summary>
    private sealed class FixedIdentity(MachineIdentity identity) : IMachineIdentityReader
    {
        public MachineIdentity Read() => identity;
    }

    private static readonly MachineIdentity ThisMachine = new("uuid-this", "guid-this", "vol-this");

    private static LicenseService Service(TempFolder temp, string serverUrl) => new(
        new FixedIdentity(ThisMachine),
        new LicenseClient(serverUrl),
        tokenPath: temp.Combine("license.token"),
        refreshStatePath: temp.Combine("license-refresh.json"),
        witness: new ClockWitness(temp.Combine("clock.json")));

    /// <summary>The licence server stand-in: it refuses every key.</summary>
    private static StandInServer RefusingServer() =>
        new(_ => new StandInReply(403, "{\"error\":\"That key is not valid.\"}"));

    [Fact]
    public void With_no_token_the_booth_is_in_trial_and_watermarked()
    {
        using var temp = new TempFolder();
        using var server = RefusingServer();

        // With no token file, the state is trial.
        LicenseState state = Service(temp, server.BaseUrl).State;

        Assert.Equal(LicenseStatus.Trial, state.Status);
        Assert.True(state.IsWatermarked);
    }

    [Fact]
    public async Task A_refused_key_leaves_the_booth_in_trial_with_the_servers_reason()
    {
        using var temp = new TempFolder();
        using var server = RefusingServer();
        LicenseService service = Service(temp, server.BaseUrl);

        (bool ok, string message) = await service.ActivateAsync("  ABCD-EFGH  ");

        // ActivateAsync was given a padded key; a refusal returns false together with the server's
        // reason.
        Assert.False(ok);
        Assert.Contains("not valid", message);
        Assert.True(service.State.IsWatermarked);
        // A refusal writes no token file.
        Assert.False(File.Exists(temp.Combine("license.token")));
        // Exactly one request goes out, to /activate, carrying the trimmed key and this machine's
        // fingerprint.
        StandInRequest asked = Assert.Single(server.Requests);
        Assert.Equal("/activate", asked.PathAndQuery);
        Assert.Contains("\"key\":\"ABCD-EFGH\"", asked.Text);
        Assert.Contains(service.Fingerprint, asked.Text);
    }

    [Fact]
    public void A_stored_token_whose_signature_fails_counts_as_no_licence()
    {
        using var temp = new TempFolder();
        using var server = RefusingServer();
        // Builds a token body in base64url form, with the padding dropped and '+' and '/' swapped
        // for '-' and '_'.
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"licenseId\":\"L1\",\"machineFingerprint\":\"x\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The appended signature segment does not verify, so the stored token is ignored.
        ActivationToken.Save(body + ".c2lnbmF0dXJl", temp.Combine("license.token"));

        LicenseState state = Service(temp, server.BaseUrl).State;

        Assert.Equal(LicenseStatus.Trial, state.Status);
        Assert.True(state.IsWatermarked);
    }

    [Fact]
    public void A_licence_is_judged_for_this_machine_and_its_dates()
    {
        string here = MachineFingerprint.Compute(ThisMachine);
        string elsewhere = MachineFingerprint.Compute(new MachineIdentity("uuid-other", "guid-other", "vol-other"));
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        ActivationPayload Payload(string fingerprint, DateTime? expires = null, int? grace = null, string status = "active") =>
            new() { LicenseId = "L1", MachineFingerprint = fingerprint, ExpiresUtc = expires, GraceDays = grace, Status = status };

        // A payload made for another machine's fingerprint counts as trial.
        Assert.Equal(LicenseStatus.Trial, LicenseGate.Evaluate(Payload(elsewhere), here, now).Status);
        // A payload carrying a Plugin and no licence id does not license the booth, even on this
        // machine.
        Assert.Equal(LicenseStatus.Trial, LicenseGate.Evaluate(new ActivationPayload { MachineFingerprint = here, Plugin = "session-recording" }, here, now).Status);
        Assert.Equal(LicenseStatus.Licensed, LicenseGate.Evaluate(Payload(here), here, now).Status);
        // Expired two days ago with seven grace days means grace, with no watermark; eight days
        // ago is past the grace period and means expired.
        Assert.Equal(LicenseStatus.Grace, LicenseGate.Evaluate(Payload(here, now.AddDays(-2), 7), here, now).Status);
        Assert.Equal(LicenseStatus.Expired, LicenseGate.Evaluate(Payload(here, now.AddDays(-8), 7), here, now).Status);
        Assert.Equal(LicenseStatus.Revoked, LicenseGate.Evaluate(Payload(here, status: "revoked"), here, now).Status);
        Assert.True(LicenseGate.Evaluate(Payload(elsewhere), here, now).IsWatermarked);
        Assert.False(LicenseGate.Evaluate(Payload(here, now.AddDays(-2), 7), here, now).IsWatermarked);
    }

    [Fact]
    public void A_fingerprint_needs_the_motherboard_and_one_more_part_to_match()
    {
        string licensed = MachineFingerprint.Compute(ThisMachine);

        // A changed disk serial still matches because the motherboard and one other part agree. A
        // changed motherboard fails even though both other parts agree.
        Assert.True(MachineFingerprint.Matches(licensed, MachineFingerprint.Compute(ThisMachine with { VolumeSerial = "new-disk" })));
        Assert.False(MachineFingerprint.Matches(licensed, MachineFingerprint.Compute(ThisMachine with { MotherboardUuid = "new-board" })));
    }

    [Fact]
    public void The_clock_witness_catches_a_clock_set_back_across_restarts()
    {
        using var temp = new TempFolder();
        var later = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        // The first witness stores the latest time it has seen in clock.json.
        new ClockWitness(temp.Combine("clock.json")).Observe(later);

        var restarted = new ClockWitness(temp.Combine("clock.json"));

        // A new witness reads the stored time back. A clock set thirty days earlier is lifted to
        // that stored time, while a later clock passes through unchanged.
        Assert.Equal(later, restarted.Observe(later.AddDays(-30)));
        Assert.Equal(later.AddHours(1), restarted.Observe(later.AddHours(1)));
    }
}
