/*
 * Runs one real visit through BoothStateMachine with the mock camera, on a profile that saves
 * sessions in folders by date. It then checks that SessionArchive lists exactly that session,
 * finds it again by its code, and places it under a folder named after the local start date.
 */
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

public class SessionArchiveTests
{
    [Fact]
    public async Task A_session_saved_in_a_folder_per_date_is_listed_and_found()
    {
        // The Guid in the profile Id keeps sessions from earlier runs out of the listing, which
        // Assert.Single relies on.
        var profile = new Profile
        {
            Id = "dated-" + Guid.NewGuid().ToString("N"),
            StartScreenId = "start",
            FileNaming = new FileNamingSettings { SeparateFolderByDate = true },
            Session = new SessionSettings { PhotoCount = 1, DelayBeforeFirstPhotoMs = 0 },
            Screens =
            [
                new Screen { Id = "start", Hotspots = [new Hotspot { Id = "go", Actions = [new BoothAction { Type = ActionType.GoToScreen, Target = "shoot" }] }] },
                new Screen { Id = "shoot", OnEnterActions = [new BoothAction { Type = ActionType.TriggerCapture }, new BoothAction { Type = ActionType.ReturnToIdle }] },
            ],
        };
        using var camera = new MockCameraProvider(previewFps: 5, simulateFault: false);
        await camera.ConnectAsync();
        var booth = new BoothStateMachine(profile, cameraProvider: camera);
        // With RunContinuationsAsynchronously, the awaiting test does not resume inline on the
        // thread that raises SessionEnded.
        var ended = new TaskCompletionSource<BoothSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        booth.SessionEnded += (_, session) => ended.TrySetResult(session);

        await booth.StartAsync();
        await booth.ActivateHotspotAsync("go");
        BoothSession visit = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var listed = Assert.Single(SessionArchive.Enumerate(profile.Id));
        Assert.Equal(visit.Code, listed.Code);
        Assert.Equal(listed.Directory, SessionArchive.Find(profile.Id, visit.Code)?.Directory);
        // The session folder's parent is named after the local start date in yyyy-MM-dd form.
        Assert.Equal(visit.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd"), Path.GetFileName(Path.GetDirectoryName(listed.Directory)));
    }
}
