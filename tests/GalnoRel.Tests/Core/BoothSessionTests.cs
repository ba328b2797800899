/*
 * Runs whole visits through BoothStateMachine, using the mock camera and mock AI and two small
 * recorders that wait for the booth's finish signal. The first test retakes a photo and checks
 * that the AI look is made again only for that photo. The second starts video and audio recording
 * on the shoot screen and checks that both files end up archived with the session. Each profile
 * has a unique id, so archive lookups see only this run's sessions.
 */
using GalnoRel.Ai;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Core;

/// <summary>A visit's retakes and recordings, through the booth engine with test mode's camera and AI.</summary>
public class BoothSessionTests
{
    /// <summary>Films the visit into the file it is given until the booth says finish.</summary>
    private sealed class FilmingRecorder : IVideoRecorder
    {
        /// <summary>
        /// Writes its file first, then waits until the Finish token fires; the cancellation is
        /// swallowed, so the method returns normally when the booth says finish.
        /// </summary>
        public async Task<RecordedVideo> RecordAsync(VideoRecordingRequest request, Action<TimeSpan>? progress = null, CancellationToken ct = default)
        {
            await File.WriteAllTextAsync(request.OutputPath, "the visit", ct);
            try { await Task.Delay(Timeout.Infinite, request.Finish); } catch (OperationCanceledException) { }
            // Returns fixed video details, since these tests only check the file's text.
            return new RecordedVideo(request.OutputPath, [], TimeSpan.FromSeconds(3), 640, 360, 90, false);
        }
    }

    /// <summary>Records the microphone into the file it is given until the booth says finish.</summary>
    private sealed class VoiceRecorder : IAudioRecorder
    {
        /// <summary>
        /// Unlike the video recorder, this one waits for Finish before writing, so the file exists
        /// only after the booth stops the audio.
        /// </summary>
        public async Task<string?> RecordAsync(AudioRecordingRequest request, CancellationToken ct = default)
        {
            try { await Task.Delay(Timeout.Infinite, request.Finish); } catch (OperationCanceledException) { }
            // No token is passed, so the write goes ahead after Finish has been cancelled.
            await File.WriteAllTextAsync(request.OutputPath, "a voice note");
            return request.OutputPath;
        }
    }

    private static BoothAction Step(ActionType type, string? target = null) => new() { Type = type, Target = target };

    [Fact]
    public async Task A_retaken_photo_gets_its_AI_look_again()
    {
        // A new Guid in the id keeps this profile's archive apart from earlier runs.
        var profile = new Profile
        {
            Id = "retake-" + Guid.NewGuid().ToString("N"),
            StartScreenId = "start",
            Session = new SessionSettings { PhotoCount = 2, DelayBeforeFirstPhotoMs = 0, DelayBeforeRemainingPhotosMs = 0 },
            Ai = new AiSettings { Enabled = true },
            AiFilters = [new AiFilter { Id = "toon", Name = "Toon", Prompt = "as a cartoon" }],
            Screens =
            [
                new Screen { Id = "start", Hotspots = [new Hotspot { Id = "go", Actions = [Step(ActionType.SelectAiFilter, "toon"), Step(ActionType.GoToScreen, "shoot")] }] },
                new Screen { Id = "shoot", OnEnterActions = [Step(ActionType.TriggerCapture)], AutoAdvanceScreenId = "review" },
                new Screen { Id = "review", Hotspots = [new Hotspot { Id = "again", Actions = [Step(ActionType.RetakePhotos, "1"), Step(ActionType.GoToScreen, "shoot")] }] },
            ],
        };
        using var camera = new MockCameraProvider(previewFps: 5, simulateFault: false);
        await camera.ConnectAsync();
        var booth = new BoothStateMachine(profile, cameraProvider: camera, aiTransformer: new MockAiProvider(TimeSpan.Zero, refuses: false));
        var looks = new List<int>();
        var allLooks = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // AI results can arrive on different threads, hence the lock; three looks means two for
        // the first pass plus one for the retake.
        booth.AiPhotoReady += (_, index) => { lock (looks) { looks.Add(index); if (looks.Count == 3) allLooks.TrySetResult(); } };

        await booth.StartAsync();
        await booth.ActivateHotspotAsync("go");
        // ActivateHotspotAsync returns only after the capture and the auto-advance have finished.
        Assert.Equal("review", booth.CurrentScreen.Id);
        await booth.ActivateHotspotAsync("again");
        await allLooks.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("review", booth.CurrentScreen.Id);
        Assert.Equal(2, booth.CapturedPhotos.Count);
        // Order sorts the indexes because looks finish in any order; 0 twice shows the first
        // photo, index 0, was looked at again and the second was not.
        lock (looks) Assert.Equal([0, 0, 1], looks.Order());
    }

    [Fact]
    public async Task The_visits_recording_and_voice_note_are_kept_with_its_session()
    {
        var profile = new Profile
        {
            Id = "recorded-" + Guid.NewGuid().ToString("N"),
            StartScreenId = "start",
            Session = new SessionSettings { PhotoCount = 1, DelayBeforeFirstPhotoMs = 0 },
            SessionRecording = new SessionRecordingSettings { Enabled = true },
            Screens =
            [
                new Screen { Id = "start", Hotspots = [new Hotspot { Id = "go", Actions = [Step(ActionType.GoToScreen, "shoot")] }] },
                new Screen
                {
                    Id = "shoot",
                    OnEnterActions =
                    [
                        Step(ActionType.StartRecording), Step(ActionType.RecordAudio), Step(ActionType.TriggerCapture),
                        Step(ActionType.StopAudioRecording), Step(ActionType.ReturnToIdle),
                    ],
                },
            ],
        };
        using var camera = new MockCameraProvider(previewFps: 5, simulateFault: false);
        await camera.ConnectAsync();
        var booth = new BoothStateMachine(profile, cameraProvider: camera,
            sessionRecorder: new FilmingRecorder(), audioRecorder: new VoiceRecorder());
        var faults = new List<BoothFault>();
        // Any fault raised during the visit is collected so the test can require that there were
        // none.
        booth.ErrorOccurred += (_, fault) => faults.Add(fault);
        var ended = new TaskCompletionSource<BoothSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        booth.SessionEnded += (_, session) => ended.TrySetResult(session);

        await booth.StartAsync();
        await booth.ActivateHotspotAsync("go");
        // SessionEnded carries the finished visit, whose code is then looked up in the archive.
        BoothSession visit = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Empty(faults);
        // The predicate must match exactly one archived session for this profile.
        ArchivedSession archived = Assert.Single(SessionArchive.Enumerate(profile.Id), s => s.Code == visit.Code);
        // The archived paths hold what the recorders wrote, so both files were kept with the
        // session.
        Assert.Equal("the visit", File.ReadAllText(archived.RecordingPath!));
        Assert.Equal("a voice note", File.ReadAllText(archived.AudioPath!));
        Assert.Equal("start", booth.CurrentScreen.Id);
        // Once the session is archived, the booth keeps no finished recording path.
        Assert.Null(booth.FinishedSessionRecordingPath);
    }
}
