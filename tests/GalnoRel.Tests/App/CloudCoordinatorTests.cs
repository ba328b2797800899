/*
 * Drives CloudCoordinator end to end, with a local folder set as the testing cloud folder. It
 * checks that a queued session is uploaded with its files, manifest and guest page, and that a
 * session queued while still active waits for the booth to go idle. It also checks that repeated
 * fault alerts are held back and that the recovery notice goes out after a restart. The
 * constructor points the static DataFolder at each test's own temporary folder, so the upload
 * queue and the open-fault file stay apart between tests, and Dispose deletes that folder.
 */
using GalnoRel.App.Cloud;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.App;

public sealed class CloudCoordinatorTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly BoothIdentity _booth = new() { Id = "b-1", Name = "Lobby" };

    public CloudCoordinatorTests() => CloudCoordinator.DataFolder = _folder.Combine("data");

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Polls every 50 ms up to 200 times, about ten seconds, because uploads and alerts finish on
    /// background work. The final assert fails the test if the condition is still false.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task A_finished_session_goes_up_with_its_manifest_and_guest_page()
    {
        string cloud = _folder.Combine("cloud"), session = Directory.CreateDirectory(_folder.Combine("session")).FullName;
        File.WriteAllBytes(Path.Combine(session, "strip.jpg"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(session, "photo-1.jpg"), [4, 5, 6]);
        // UploadAnswers is on, yet the guest's answer has to stay out of the public manifest
        // checked below.
        var profile = new Profile { Name = "Wedding", Cloud = { Enabled = true, UploadAnswers = true, Timing = CloudUploadTiming.WhenSessionEnds } };
        // With Testing enabled and MockCloudFolder set, uploads land in that folder, and the
        // asserts read them back from there.
        using var coordinator = new CloudCoordinator(profile, _booth, (_, _) => { }, () => true,
            new TestingSettings { Enabled = true, MockCloudFolder = cloud });
        var archived = new ArchivedSession("ABCD2345", DateTime.UtcNow, session, Path.Combine(session, "strip.jpg"),
            [Path.Combine(session, "photo-1.jpg")]);
        var facts = new SessionFacts { Code = "ABCD2345", WhenUtc = DateTime.UtcNow, PhotoCount = 1, HasStrip = true,
            Answers = new Dictionary<string, string> { ["email"] = "ana@example.com" } };

        coordinator.EnqueueSession(archived, facts);

        string folder = Path.Combine(cloud, "s", "ABCD2345");
        // The wait ends only when the guest page exists and no job JSON remains under
        // data/upload-queue, so the assertions run after the job has left the queue.
        await Until(() => File.Exists(Path.Combine(folder, "index.html"))
            && !Directory.EnumerateFiles(_folder.Combine("data", "upload-queue"), "*.json", SearchOption.AllDirectories).Any());
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "strip.jpg")));
        // Photos are renamed by position, so photo-1.jpg goes up as IMG_1.jpg, and the manifest
        // refers to it by its path under s/ABCD2345.
        Assert.Equal([4, 5, 6], File.ReadAllBytes(Path.Combine(folder, "IMG_1.jpg")));
        string manifest = File.ReadAllText(Path.Combine(folder, "session.json"));
        Assert.Contains("s/ABCD2345/IMG_1.jpg", manifest);
        Assert.DoesNotContain("ana@example.com", manifest);
        Assert.Contains("<title>Wedding</title>", File.ReadAllText(Path.Combine(folder, "index.html")));
        // Besides the session folder, exactly one record file is written under s/_records.
        Assert.Single(Directory.GetFiles(Path.Combine(cloud, "s", "_records")));
    }

    [Fact]
    public async Task A_session_queued_at_its_end_goes_up_once_the_booth_is_back_at_the_start()
    {
        string cloud = _folder.Combine("cloud"), session = Directory.CreateDirectory(_folder.Combine("session")).FullName;
        File.WriteAllBytes(Path.Combine(session, "strip.jpg"), [7, 8, 9]);
        var profile = new Profile { Cloud = { Enabled = true, Timing = CloudUploadTiming.WhenSessionEnds } };
        using var coordinator = new CloudCoordinator(profile, _booth, (_, _) => { }, () => true,
            new TestingSettings { Enabled = true, MockCloudFolder = cloud });

        // The kiosk queues the session from SessionEnded, while the session still counts as under way,
        coordinator.SessionActive = true;
        coordinator.EnqueueSession(new ArchivedSession("EFGH2345", DateTime.UtcNow, session, Path.Combine(session, "strip.jpg"), []),
            new SessionFacts { Code = "EFGH2345", WhenUtc = DateTime.UtcNow, HasStrip = true });
        // then the start screen clears it and tells the cloud the booth is idle.
        coordinator.SessionActive = false;
        // With Timing set to WhenSessionEnds, a job queued while SessionActive is true is held,
        // and the wait shows that OnIdle, called after the flag clears, lets it go up.
        coordinator.OnIdle();

        await Until(() => File.Exists(Path.Combine(cloud, "s", "EFGH2345", "strip.jpg")));
    }

    [Fact]
    public async Task A_fault_alert_goes_out_once_within_its_repeat_time_and_its_recovery_after_a_restart()
    {
        // The local server answers every ntfy post with 200 and records it, so the test can count
        // the alerts sent.
        using var ntfy = new StandInServer(_ => new StandInReply(200, "{}"));
        // With a repeat time of 30 minutes, a second identical alert within the test's few seconds
        // is held back.
        var profile = new Profile { Monitoring = { AlertTopic = ntfy.BaseUrl + "/booth-alerts", AlertRepeatMinutes = 30 } };
        var pushed = new List<string>();
        using (var coordinator = new CloudCoordinator(profile, _booth, (_, _) => { }, () => true, new TestingSettings()))
        {
            // PhonePush receives the group, title and body, and the test keeps only group|title.
            coordinator.PhonePush = (group, title, _) => pushed.Add(group + "|" + title);

            coordinator.Alert("device-fault", "The printer is offline.");
            // The same kind and text again at once falls inside the repeat time.
            coordinator.Alert("device-fault", "The printer is offline.");

            await Until(() => ntfy.Requests.Count == 1);
            // The extra 300 ms gives a duplicate time to arrive before asserting that there was a
            // single request.
            await Task.Delay(300);
            Assert.Single(ntfy.Requests);
            Assert.Equal("Lobby: Device fault", ntfy.Requests[0].Headers["Title"]);
            // The title joins the booth name and a heading for the alert kind, and the body puts a
            // fixed sentence before the given text. Device faults go at high priority.
            Assert.Equal("A device stopped working. The printer is offline.", ntfy.Requests[0].Text);
            Assert.Equal("high", ntfy.Requests[0].Headers["Priority"]);
            Assert.Equal(["problems|Lobby: Device fault"], pushed);
            // The event log holds a single fault entry, so the duplicate was dropped before it
            // reached the log too.
            Assert.Equal([("fault", "A device stopped working. The printer is offline.")],
                coordinator.Events.Recent.Select(e => (e.Kind, e.Text)));
        }

        // A new coordinator with the same DataFolder acts as a restart. The final assert shows the
        // open fault was remembered in data/open-fault.txt and cleared once the recovery went out.
        using var restarted = new CloudCoordinator(profile, _booth, (_, _) => { }, () => true, new TestingSettings());
        // CheckedHealthy reports the booth as well, which makes the restarted coordinator send the
        // Device back alert.
        restarted.CheckedHealthy();

        await Until(() => ntfy.Requests.Count == 2);
        Assert.Equal("Lobby: Device back", ntfy.Requests[1].Headers["Title"]);
        Assert.False(File.Exists(_folder.Combine("data", "open-fault.txt")));
    }
}
