using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

public sealed partial class BoothStateMachine
{
    /// <summary>Sends the visit's finished session recording through
    /// <paramref name="provider"/> by <paramref name="channel"/>. Only one send
    /// runs at a time; a second call while one is in flight returns false at
    /// once. A visit that has ended while the recording was awaited is not
    /// sent. A missing recording, or one larger than
    /// <c>MaxSendableVideoBytes</c>, is reported and refused. Returns whether
    /// it was sent. The in-flight lock comes off in the finally, so a send
    /// that fails doesn't leave it stuck.</summary>
    private async Task<bool> SendSessionVideoAsync(string channel, IDeliveryProvider provider,
                                                   CancellationToken ct)
    {
        // This returns before the try, so a refused call never reaches the finally that would
        // clear the flag held by the send already running.
        if (Interlocked.CompareExchange(ref _deliveryInFlight, 1, 0) != 0) return false; /* a send is already in the air */
        int visit;
        // Visit and walk are taken before the await so that afterwards the check can tell whether
        // the visit changed while the recording was awaited.
        lock (_recordingLock) visit = _recordingVisit;
        int walk = CurrentWalk;
        // A missing recipient is passed on as an empty string, never null.
        string recipient = DeliveryRecipient ?? "";
        try
        {
            string file = await FinishedSessionVideoAsync(); /* waits for the recording to finish */
            if (walk != CurrentWalk || visit != _recordingVisit) return false; /* this visit has since ended: the file is not its own */
            if (file == null) /* no recording this visit, or it did not finish */
            {
                Report("RecordingFailed",
                    $"'{CurrentScreen.Id}' sends the session video by {channel}, but this visit has none. " +
                    "Nothing started a recording, or it failed.");
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Delivery,
                    "Your video isn't available. Please try another option.",
                    $"'{CurrentScreen.Id}' sends the session video, but this visit has none."));
                return false;
            }
            if (new FileInfo(file).Length > MaxSendableVideoBytes)
            {
                Report("RecordingFailed",
                    $"The session video is {new FileInfo(file).Length / (1024 * 1024)} MB, more than a send can carry. " +
                    "Use the cloud upload, or a shorter or smaller recording under JalleDor Features.");
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Delivery,
                    "Your video is too big to send this way. Please try another option.",
                    $"The session video is over {MaxSendableVideoBytes / (1024 * 1024)} MB, too big to send by {channel}."));
                return false;
            }
            lock (_recordingLock) _recordingSending = true; /* the file is open for reading for the whole send */
            try
            {
                byte[] bytes = await File.ReadAllBytesAsync(file, ct);
                await provider.SendAsync(recipient, bytes, ct);
            }
            finally
            {
                // ResetSessionRecording has already cleared the flag and moved on the visit, so
                // only a send that is still its visit's own may clear it; otherwise a newer
                // visit's flag would be touched.
                lock (_recordingLock) if (visit == _recordingVisit) _recordingSending = false;
            }
            DeliveryTriggered?.Invoke(this, channel);
            MarkSessionVideoSent(channel, visit);
            return true;
        }
        catch (OperationCanceledException)
        {
            // The outer finally still releases the in-flight flag.
            throw; /* a host abort, not a visit outcome - kept distinct from "we couldn't send your video" */
        }
        catch (Exception e)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Delivery,
                "We couldn't send your video. Please try another option.",
                $"Sending the session video via '{channel}' failed: {e.Message}"));
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _deliveryInFlight, 0);
        }
    }

    /// <summary>Records that the visit's session video was delivered by
    /// <paramref name="how"/> and, when the recording has already been filed,
    /// writes its sent marker. A send whose <paramref name="visit"/> is no
    /// longer the running one is not counted, so a late send cannot be marked
    /// against a newer visit.</summary>
    private void MarkSessionVideoSent(string how, int visit)
    {
        string file;
        bool filed;
        // Values are copied under the lock and the marker is written after it is released, so the
        // file I/O never holds _recordingLock.
        lock (_recordingLock) /* a channel's send runs on its own thread */
        {
            if (visit != _recordingVisit) return; /* the visit this was delivering is over */
            _recordingSent = true;
            file = _recordingFile;
            filed = _recordingFiled;
        }
        // A recording not yet filed gets no marker; only _recordingSent records the send.
        if (file != null && filed) WriteSentMarker(file, how);
        Report("RecordingSent", $"Session video sent ({how}).");
    }

    /// <summary>Marks the session recording at <paramref name="recordingPath"/>
    /// as sent by <paramref name="how"/>, in the marker file beside it. Best
    /// effort: a marker that cannot be written is only reported.</summary>
    private void WriteSentMarker(string recordingPath, string how)
    {
        try
        {
            // WriteAllText replaces any earlier marker, so a second send leaves only the latest
            // channel and time.
            File.WriteAllText(SessionArchive.RecordingSentMarkerFor(recordingPath),
                JsonSerializer.Serialize(new { how, utc = DateTime.UtcNow }));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Report("RecordingFailed", $"Marking the session video as sent failed: {e.Message}");
        }
    }

    /// <summary>Clears the visit's state about its session recording,
    /// cancelling any that is still running, and moves on the visit counter so
    /// a send that is still in flight can tell its visit is gone.</summary>
    private void ResetSessionRecording()
    {
        lock (_recordingLock)
        {
            // Cancel comes before Dispose, and the field is then nulled so a second reset does
            // nothing.
            _recordingFinish?.Cancel(); /* ends the running recording */
            _recordingFinish?.Dispose();
            _recordingFinish = null;
            _recordingTask = null;
            _recordingFile = null;
            _recordingFiled = false;
            _recordingUsed = false;
            _recordingSent = false;
            _recordingSending = false;
            // Only equality with a captured value is ever tested, so wrapping past int.MaxValue in
            // an unchecked context still marks the old visit as gone.
            _recordingVisit++;
        }
    }

    /// <summary>Reports a session-recording outcome to the host.</summary>
    private void Report(string kind, string detail)
    {
        SessionRecordingChanged?.Invoke(this, new SessionRecordingEvent(kind, detail));
    }

    /// <summary>"N.N MB" for a file's size, or "size unknown" if it cannot be
    /// read (gone, or locked beyond what a shared open allows).</summary>
    private static string SizeOf(string path)
    {
        try
        {
            // Floating division: 5,767,168 bytes gives "5.5 MB", with the current culture's
            // decimal separator.
            return $"{new FileInfo(path).Length / 1_048_576.0:0.0} MB";
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return "size unknown";
        }
    }

    /// <summary>The machine-wide staging folder session recordings are written
    /// under, created on demand, with partial files older than a day removed.</summary>
    private static string RecordingStaging()
    {
        string staging = Path.Combine(Path.GetTempPath(), "GalnoRel-recording");
        Directory.CreateDirectory(staging);
        foreach (string partial in Directory.EnumerateFiles(staging, "*.partial"))
        {
            try
            {
                // The try is per file, so one locked or vanished file does not stop the rest of
                // the sweep. Only *.partial files are touched.
                if (File.GetLastWriteTimeUtc(partial) < DateTime.UtcNow.AddDays(-1)) File.Delete(partial);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
        return staging;
    }

    /// <summary>True while a Record audio action has a recording running.</summary>
    public bool IsRecordingAudio
    {
        // A null task also reads as not recording.
        get { lock (_audioLock) return _audioTask is { IsCompleted: false }; }
    }

    /// <summary>Plays the file a Play sound action names, resolved from the
    /// profile's assets, looping if the action says so. Does nothing on a
    /// machine without a sound player; a missing or unplayable file is
    /// reported.</summary>
    private void PlaySound(BoothAction action)
    {
        // Unlike a missing audio recorder, a missing sound player is not reported.
        if (_soundPlayer == null) return; /* no sound player: nothing to do */
        if (string.IsNullOrWhiteSpace(action.Target))
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"'{CurrentScreen.Id}' plays a sound, but no file is chosen. Choose one under Configure."));
            return;
        }
        string resolved = ProfileLoader.ResolveAsset(_profile, action.Target);
        if (!File.Exists(resolved))
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"'{CurrentScreen.Id}' plays '{Path.GetFileName(action.Target)}', which is not in the profile. " +
                "Choose the sound again under Configure."));
            return;
        }
        try
        {
            _soundPlayer.Play(resolved, action.Loop);
        }
        catch (Exception e)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"The sound '{Path.GetFileName(action.Target)}' could not be played: {e.Message}"));
        }
    }

    /// <summary>Stops the playing sound, if there is a sound player.</summary>
    private void StopSound()
    {
        try
        {
            _soundPlayer?.Stop();
        }
        catch (Exception e)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"Stopping the sound failed: {e.Message}"));
        }
    }

    /// <summary>Starts a Record audio action's microphone recording into a
    /// machine-wide staging folder, limited to the action's seconds (at most
    /// ten minutes). A booth without an audio recorder is reported; one
    /// recording at a time, so a second start is refused with a note and the
    /// running one carries on.</summary>
    private void StartAudioRecording(BoothAction action)
    {
        if (_audioRecorder == null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"'{CurrentScreen.Id}' records audio, but this booth has no audio recorder."));
            return;
        }
        lock (_audioLock)
        {
            // A completed task, even a faulted one, lets a new recording start.
            if (_audioTask is { IsCompleted: false })
            {
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                    $"'{CurrentScreen.Id}' starts recording audio while a recording is already running. One recording at a time."));
                return;
            }
            string staging = Path.Combine(Path.GetTempPath(), "GalnoRel-audio");
            Directory.CreateDirectory(staging);
            SweepStaging(staging);
            // The GUID keeps two starts within the same second from sharing a file name.
            string file = Path.Combine(staging, $"audio-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
            // For example 30 gives 30, while 900, 0 or -5 all give 600.
            int limit = action.Seconds > 0 ? Math.Min(action.Seconds, 600) : 600;
            // This is reached only when the previous task is null or completed, so its token
            // source is no longer needed.
            _audioFinish?.Dispose();
            _audioFinish = new CancellationTokenSource();
            var request = new AudioRecordingRequest(file, _profile.Audio.Microphone, limit, _audioFinish.Token);
            _audioTask = _audioRecorder.RecordAsync(request);
            // The continuation keeps its own task, so a recording started later is not overwritten
            // by this one's result when ReferenceEquals fails.
            Task<string> task = _audioTask;
            /* When the recording ends: a failure is reported; otherwise the
               file is kept, if this is still the current recording, and filed. */
            _ = task.ContinueWith(finished =>
            {
                if (finished.IsFaulted)
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        $"Recording audio failed: {finished.Exception?.GetBaseException().Message}"));
                    return;
                }
                lock (_audioLock) if (ReferenceEquals(_audioTask, task)) _audioFile = finished.Result;
                FileAudioRecording();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>Removes recordings older than a day from a staging folder.
    /// Best effort.</summary>
    private static void SweepStaging(string staging)
    {
        try
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-1);
            // Here the try wraps the whole loop, so the first file that fails ends the sweep for
            // this call.
            foreach (string stale in Directory.EnumerateFiles(staging, "*.wav"))
                if (File.GetLastWriteTimeUtc(stale) < cutoff) File.Delete(stale);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
    }

    /// <summary>Stops a running <see cref="StartAudioRecording"/> and waits up
    /// to <c>AudioStopTimeout</c> for its file. A recording that doesn't stop
    /// in time is reported; any other failure was already reported when it
    /// happened. A finished recording that is still the current one has its
    /// file kept, and the recording is filed.</summary>
    private async Task StopAudioRecordingAsync()
    {
        Task<string> task;
        lock (_audioLock)
        {
            task = _audioTask;
            // Cancelling under the lock ties the cancel to the same recording that was read into
            // task.
            _audioFinish?.Cancel();
        }
        if (task == null) return;
        try
        {
            // On timeout the recording is left running and no file is taken below, because the
            // task has not completed. A fault or cancellation is swallowed here, because the
            // continuation already handles them.
            await task.WaitAsync(AudioStopTimeout);
        }
        catch (TimeoutException)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"The audio recording did not finish within {AudioStopTimeout.TotalSeconds:0} s of being stopped."));
        }
        catch (Exception)
        {
        }
        lock (_audioLock)
        {
            // IsCompletedSuccessfully guards Result, which would throw on a faulted or cancelled
            // task.
            if (task.IsCompletedSuccessfully && ReferenceEquals(_audioTask, task)) _audioFile = task.Result;
        }
        FileAudioRecording();
    }

    /// <summary>Stops the sound and the microphone at the end of a visit, so
    /// neither carries into the next guest's; the recording is filed.</summary>
    private async Task EndSoundAsync()
    {
        StopSound();
        await StopAudioRecordingAsync();
        // A recording this visit could not file (it had no session) goes with the visit.
        lock (_audioLock)
        {
            _audioTask = null;
            _audioFile = null;
        }
    }

    /// <summary>Moves the finished audio recording into the session's folder
    /// as <see cref="SessionArchive.AudioFileName"/>. Without a session yet it
    /// stays in staging until the next call; a move that fails is reported.
    /// The file is claimed under the lock, since the recording's end and its
    /// stop both file it.</summary>
    private void FileAudioRecording()
    {
        BoothSession session = CurrentSession;
        if (session == null) return;
        string file;
        lock (_audioLock)
        {
            file = _audioFile;
            _audioFile = null;
            // The finished recording is let go with its file, so neither caller hands it out again.
            if (_audioTask is { IsCompleted: true }) _audioTask = null;
        }
        if (file == null || !File.Exists(file)) return;
        try
        {
            string dir = SessionDirectory(session);
            Directory.CreateDirectory(dir);
            File.Move(file, Path.Combine(dir, SessionArchive.AudioFileName), overwrite: true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            lock (_audioLock) _audioFile ??= file;
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"Keeping the audio recording with the session failed: {e.Message}"));
        }
    }

    /// <summary>The value chosen this visit under a catalog key: a stored
    /// value first, then a form answer whose cleaned field name matches, and
    /// for "number" the chosen number. Null if there is none.</summary>
    private string SessionValueOf(string key)
    {
        // A stored null is taken as found and skips the form answers. With no matching answer,
        // FirstOrDefault yields a default pair whose Value is null.
        if (!_values.TryGetValue(key, out string value))
            value = _formAnswers.FirstOrDefault(a => SessionValueCatalog.CleanName(a.Key) == key).Value;
        if (value == null)
        {
            if (key is not "number") return null;
            // Invariant culture keeps the number's text the same on every machine culture.
            return ChosenNumber?.ToString(CultureInfo.InvariantCulture);
        }
        return value;
    }

    /// <summary>
    /// Record equality compares these arrays, the dictionary and the set by reference, not by
    /// content.
    /// </summary>
    private sealed record LateAiSession(BoothSession Session, string Directory,
        byte[][] Originals, IReadOnlyDictionary<string, string> Tokens,
        Dictionary<int, byte[]> Outputs, HashSet<int> Pending);

}
