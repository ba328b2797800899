/*
 * Exercises iOS publishing and the iOS account client against local storage and a local HTTP
 * server. The publish tests save a profile to a temp folder and publish it through IosPublisher
 * into a LocalFolderStorage bucket. They then read the version records and the sealed package back
 * to check numbering, rollback and the package key. The account test routes every request from
 * IosService through AccountStandIn.Answer. Its session set carries state from sign-in through
 * booth registration and account reads to sign-out, so those calls must run in that order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Core;

public class IosTests
{
    [Fact]
    public async Task Publishing_twice_and_rolling_back_makes_a_third_version_that_opens_with_the_profiles_key()
    {
        using var temp = new TempFolder();
        string dir = temp.Combine("profiles", "party");
        ProfileLoader.Save(new Profile { Id = "party", Name = "Party", Platform = Profile.IosPlatform, StartScreenId = "start",
            Screens = [new Screen { Id = "start", Name = "Welcome" }] }, dir);
        var storage = new LocalFolderStorage(temp.Combine("bucket"));

        // The notes are padded with spaces; the rollback notes checked below show them trimmed to
        // "First".
        IosVersion first = await IosPublisher.PublishAsync(dir, storage, " First  ");
        await IosPublisher.PublishAsync(dir, storage, "Second");
        // Rolling back keeps the history: it appends version 3, which reuses version 1's package
        // file and records where it came from.
        IosVersion back = await IosPublisher.RollBackAsync(storage, "party", 1);

        // Versions are listed in ascending order 1, 2, 3, and the rollback entry is one of them.
        Assert.Equal([1, 2, 3], (await IosPublisher.VersionsAsync(storage, "party")).Select(v => v.Version));
        // The record stored under LatestKey is the newest version, and it must equal what
        // RollBackAsync returned.
        IosVersion latest = IosPublisher.ReadVersion((await storage.GetAsync(IosPublisher.LatestKey("party")))!);
        Assert.Equal((3, first.File, 1, "Back to version 1: First"), (latest.Version, latest.File, latest.RolledBackFrom!.Value, latest.Notes));
        Assert.Equal(back, latest);

        // The key was minted on the first publish and saved with the profile, so the package opens with it.
        Profile saved = ProfileLoader.Load(dir);
        byte[] package = (await storage.GetAsync(latest.File))!;
        // The stored package must hash to the Sha256 recorded in its version entry.
        Assert.Equal(latest.Sha256, IosCrypto.Sha256Hex(package));
        // Version 3 carries version 1's file, so opening it with the key saved on the profile
        // shows that the key minted on the first publish is still the one in use.
        Assert.NotEmpty(IosCrypto.Open(Convert.FromBase64String(saved.IosPublish.PackageKey), package));
        // A rollback target that was never published throws instead of creating a version.
        await Assert.ThrowsAsync<InvalidOperationException>(() => IosPublisher.RollBackAsync(storage, "party", 9));
    }

    [Fact]
    public async Task A_publish_of_a_booth_that_is_not_for_ios_is_refused()
    {
        using var temp = new TempFolder();
        string dir = temp.Combine("profiles", "party");
        // No Platform is set, so this is not an iOS booth.
        ProfileLoader.Save(new Profile { Id = "party", Name = "Party" }, dir);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            IosPublisher.PublishAsync(dir, new LocalFolderStorage(temp.Combine("bucket")), ""));
        // The refusal comes before anything is written, so the bucket folder is never created.
        Assert.False(Directory.Exists(temp.Combine("bucket")));
    }

    /// <summary>
    /// The account service stand-in: one account, whose sign-in key is derived from its e-mail and
    /// password; a session it handed out is good until signed out.
    /// </summary>
    private sealed class AccountStandIn
    {
        /// <summary>
        /// Holds the sign-in key the client must send, computed with the same derivation. A match
        /// therefore means the client derived it from the right e-mail and password.
        /// </summary>
        private readonly string _auth = Convert.ToBase64String(VertexAccountKeys.AuthKey("lena@example.com", "correct horse"));
        /// <summary>
        /// Sessions live only in this set; sign-out removes one, and every later call with it gets
        /// 401.
        /// </summary>
        private readonly HashSet<string> _sessions = new();
        /// <summary>
        /// Each registered booth's JSON body, cloned so it outlives the parsed document.
        /// </summary>
        public List<JsonElement> Booths { get; } = new();

        public StandInReply Answer(StandInRequest request)
        {
            // A request with no body leaves a default element; only the sign-in and booth routes
            // read the body.
            JsonElement body = request.Body.Length > 0 ? JsonDocument.Parse(request.Body).RootElement : default;
            if (request.PathAndQuery == "/api/signin")
            {
                // The e-mail is compared in lower case with no padding, so the client must
                // normalise what the user typed before sending it.
                if (body.GetProperty("auth").GetString() != _auth || body.GetProperty("email").GetString() != "lena@example.com")
                    return new StandInReply(401, "{\"error\":\"That email and password don't match an account.\"}");
                // Eight random bytes as hex give a session id that differs on each sign-in.
                string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                _sessions.Add(session);
                return new StandInReply(200, JsonSerializer.Serialize(new { session }));
            }

            // Strips the "Bearer " prefix; a missing header gives null and falls through to the
            // 401 below.
            string? bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
            if (bearer is null || !_sessions.Contains(bearer))
                return new StandInReply(401, "{\"error\":\"Please sign in again.\"}");
            switch (request.Method, request.PathAndQuery)
            {
                case ("GET", "/api/account"):
                    // The seat count of 2 and the single licence are fixed, while the published
                    // booths are rebuilt from whatever RegisterAsync posted.
                    var account = new IosAccountInfo(2, Booths.Count, [new IosLicenseInfo("VX-1", 2, true, null)], [],
                        Booths.Select(b => new IosPublishedBooth(b.GetProperty("profileId").GetString()!, b.GetProperty("profileName").GetString()!,
                            b.GetProperty("version").GetInt32(), DateTime.UtcNow)).ToList());
                    // Serialised with web defaults so property names are camelCase, the shape
                    // IosService reads.
                    return new StandInReply(200, JsonSerializer.Serialize(account, JsonSerializerOptions.Web));
                case ("POST", "/api/booths"):
                    Booths.Add(body.Clone());
                    return new StandInReply(200, "{}");
                case ("POST", "/api/signout"):
                    _sessions.Remove(bearer);
                    return new StandInReply(200, "{}");
                default:
                    return new StandInReply(404, "{\"error\":\"No such call.\"}");
            }
        }
    }

    [Fact]
    public async Task The_account_client_signs_in_with_the_derived_key_registers_a_version_and_is_signed_out_after()
    {
        var account = new AccountStandIn();
        using var server = new StandInServer(account.Answer);
        var service = new IosService(new Uri(server.BaseUrl + "/"));
        var profile = new Profile { Id = "party", Name = "Party", Platform = Profile.IosPlatform };
        profile.Cloud.PublicBaseUrl = "https://photos.example.net";

        // A bad password brings back the server's own message, and SignedOut stays false because
        // no session was in use.
        var wrong = await Assert.ThrowsAsync<IosServiceException>(() => service.SignInAsync("lena@example.com", "wrong"));
        Assert.Equal((401, false, "That email and password don't match an account."), (wrong.Status, wrong.SignedOut, wrong.Message));

        // Mixed case and spaces around the e-mail still sign in, because the key is checked
        // against the normalised address.
        string session = await service.SignInAsync("  Lena@Example.com ", "correct horse");
        // The byte array is the package key and 4 is the version. The posted body carries the key
        // base64-encoded together with the profile's public bucket URL.
        await service.RegisterAsync(session, profile, [1, 2, 3], 4);
        IosAccountInfo info = await service.AccountAsync(session);
        await service.SignOutAccountAsync(session);
        var after = await Assert.ThrowsAsync<IosServiceException>(() => service.AccountAsync(session));

        // No request text may contain the plain password; only the derived key travels.
        Assert.DoesNotContain(server.Requests, r => r.Text.Contains("correct horse"));
        JsonElement booth = Assert.Single(account.Booths);
        Assert.Equal(("https://photos.example.net", "AQID"), (booth.GetProperty("bucketBase").GetString(), booth.GetProperty("packageKey").GetString()));
        Assert.Equal(("party", 4), (info.Profiles.Single().ProfileId, info.Profiles.Single().Version));
        Assert.Equal(2, info.Seats);
        // A 401 on a call made with a session is reported as signed out.
        Assert.True(after.SignedOut);
        Assert.Equal("Please sign in again.", after.Message);
        // The account page is the service base URL with "/account" appended.
        Assert.Equal(new Uri(server.BaseUrl + "/account"), service.AccountPage);
    }
}
