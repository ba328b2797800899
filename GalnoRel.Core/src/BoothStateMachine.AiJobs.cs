using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Keeps the AI working while the guest carries on. Everything in here runs
/// off the thread that raised the event and can take seconds, so the lock
/// guards only quick bookkeeping; the work itself waits in <c>_aiJobs</c>.
/// </summary>
public sealed partial class BoothStateMachine
{
    /// <summary>
    /// Start one photo's "filtered version" job, if everything that makes one
    /// allowed is in place. Cheap to call more than once: a photo that already
    /// has a job, or has no source, is left alone.
    /// </summary>
    private void StartAiIfWanted(int index)
    {
        if (_aiTransformer == null)
        {
            return; // not set up
        }

        var filter = ActiveAiFilter;
        if (filter == null)
        {
            // Reported once until ForgetAi resets the flag, not once per photo.
            if (!_aiSkipReported)
            {
                _aiSkipReported = true;
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                    "Photos were not sent to the AI: AI is set up, but no filter was chosen this session and " +
                    "no strip design or event supplies one."));
            }

            return;
        }

        var settings = _profile.Ai;
        var now = Clock.Invoke();
        var window = _profile.Activity.EventAt(now);
        // The caps only exist to stop a booth running up a bill automatically;
        // with no ledger there is nothing to count against and nothing to block.
        if (_aiUsage != null && !settings.Enabled)
        {
            return;
        }

        if (_aiUsage != null)
        {
            // A block is reported for every photo it stops, each time this is called.
            var blocked = _aiUsage.WhyBlocked(settings, window, now);
            if (blocked != null)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                    $"AI filter '{filter.Name}' skipped for photo {index + 1}: {blocked}."));
                return;
            }
        }

        var references = AiReferences(filter);

        lock (_aiLock)
        {
            // Checked under the lock so two racing callers for one index start a single job.
            if (_aiJobs.ContainsKey(index) || !_aiSources.TryGetValue(index, out var source))
            {
                return;
            }

            // A job can take a while, so say which filter a later screen
            // change should be measured against while it runs (see
            // RestartAiIfFilterChanged).
            _aiFilterInFlight = filter.Id;
            // Taken now so a later restart's Cancel reaches this job.
            var cancel = _aiCancel.Token;
            var generation = _aiGeneration.GetValueOrDefault(index);
            _aiLastStartedAt = now;
            var session = CurrentSession;
            var request = new AiRequest(
                filter.BuildPrompt(PrintTokens, settings.KeepFacesClause),
                AiServices.ModelFor(settings, filter),
                references);
            // The task is stored before the lock is released, so a racing call sees it. If the job
            // completes synchronously it takes _aiLock again on this thread, which a Monitor lock
            // allows.
            _aiJobs[index] = RunAiJobAsync(index, generation, source, request, filter, session, cancel);
        }
    }

    /// <summary>
    /// Run one photo's transform, record what it cost, keep the finished image
    /// for the strip and on disk, and announce the outcome.
    /// </summary>
    private async Task RunAiJobAsync(int index, int generation, byte[] source, AiRequest request,
        AiFilter filter, BoothSession? session, CancellationToken cancel)
    {

        AiResult result;
        var settings = _profile.Ai;
        var started = Clock.Invoke();
        // The look filter applied to the result is the one selected when this job began, not
        // whatever is selected when it finishes.
        var filterAtStart = SelectedFilterId;
        try
        {
            result = await TransformWithRetryAsync(source, request, settings, cancel);
        }
        catch (OperationCanceledException)
        {
            // Only the session token reaches here (timeouts come back as results), so nothing is
            // counted for this job and nothing is announced.
            return; // things moved on; a result that never comes changes nothing
        }
        catch (Exception ex)
        {
            // A failure outside the transform is still recorded, counted and announced like a
            // failed answer.
            result = AiResult.Failed(ex.Message, Clock.Invoke() - started);
        }

        // The service's own timing is preferred; ours is used when it reports none.
        var elapsed = result.Elapsed > TimeSpan.Zero ? result.Elapsed : Clock.Invoke() - started;
        var finishedAt = Clock.Invoke();
        var cost = AiServices.EstimatedCostPerPhoto(settings, filter);
        // Count a request when it has an answer — that is when a bill can be
        // owed — and keep the running ledger in step with what is on disk.
        if (_aiUsage != null)
        {
            // Jobs finish concurrently, so ledger updates are serialised by _aiLock. Saving
            // happens after the lock is released so disk work does not hold it.
            lock (_aiLock)
            {
                // The event window is taken at the finish time, so a job that spans a window
                // boundary counts toward the window it ends in.
                _aiUsage.Record(_profile.Activity.EventAt(finishedAt), finishedAt, elapsed, cost,
                    result.Outcome == AiOutcome.Refused);
            }

            _aiUsage.SaveQuietly();
        }

        // Run the result through the same look filter and watermark the
        // original photo gets.
        byte[]? finished = null;
        // An empty image is treated like no image.
        if (result.Outcome == AiOutcome.Done && result.Jpeg is { Length: > 0 } filtered)
        {
            var styled = _photoFilter is { } f ? f.Apply(filtered, filterAtStart, _profile.CustomFilters) : filtered;
            finished = _watermarker is { IsActive: true } ? _watermarker.Apply(styled) : styled;
        }

        var lateSession = false;
        string? pathToWrite = null;
        lock (_aiLock)
        {
            LateAiSession? late;
            if (session == null || !_lateAiSessions.TryGetValue(session.Id, out late))
            {
                late = null;
            }

            // The generation was read when the job started; a retake changes it, and then this
            // result is dropped.
            var stillWanted = _aiGeneration.GetValueOrDefault(index);
            // A job for a session handed over to late delivery always counts;
            // otherwise only while no retake has moved this photo on.
            if (late == null && stillWanted != generation)
            {
                return;
            }

            // A Done answer with no usable image counts as Failed; Refused and Failed keep
            // their own outcome.
            _aiOutcomes[index] = finished == null
                ? result.Outcome == AiOutcome.Done ? AiOutcome.Failed : result.Outcome
                : AiOutcome.Done;

            if (late != null)
            {
                lateSession = true;
                if (finished != null)
                {
                    late.Outputs[index] = finished;
                }
            }
            else if (!cancel.IsCancellationRequested)
            {
                if (finished != null)
                {
                    _aiOutputs[index] = finished;
                    // Dropping the cached strip and animation makes the next request compose them
                    // with this result in place.
                    _composedSessionImage = null;
                    _composedAnimation = null; // filtered animations are built from the prepared stills
                }

                // Left null when the take was never saved, so nothing is written.
                _photoPaths.TryGetValue(index, out pathToWrite);
            }
            // else: the job was cancelled; nothing of it belongs to what the
            // guest is doing now
        }

        // The AI version goes onto disk beside the original; a take without a
        // saved path writes nothing at all.
        if (finished != null && !lateSession && pathToWrite != null)
        {
            WriteAiPhoto(pathToWrite, finished);
        }

        // announce; a failing subscriber must not take this job down
        Announce(() => AiPhotoFinished?.Invoke(this,
            new AiPhotoReport(session?.Code, index, result.Outcome, _aiTransformer?.Service ?? "",
                request.Model, elapsed, cost, result.Reason)));
        if (result.Outcome != AiOutcome.Done)
        {
            Announce(() => ErrorOccurred?.Invoke(this,
                new BoothFault(BoothComponent.Storage, "",
                    $"AI photo {index + 1} {(result.Outcome == AiOutcome.Refused ? "refused" : "failed")} on " +
                    $"{_aiTransformer?.Service}: {result.Reason}")));
        }

        if (lateSession)
        {
            // FinishLateAi also goes through Announce, so a disk or composer failure there cannot
            // fault this job.
            Announce(() => FinishLateAi(session!, index, finished));
        }
        else if (finished != null && !cancel.IsCancellationRequested)
        {
            // Only results for the current, uncancelled work tell the screen a photo is ready.
            Announce(() => AiPhotoReady?.Invoke(this, index));
        }
    }

    /// <summary>A raised event must never take the job's task down with it.</summary>
    private static void Announce(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception)
        {
            // the subscriber failed; the result itself is already recorded
        }
    }

    /// <summary>
    /// One transform, allowed a second try if the booth owner turned retries
    /// on, each attempt bounded by <see cref="AiSettings.TimeoutSeconds"/>
    /// (at least five seconds).
    /// </summary>
    private async Task<AiResult> TransformWithRetryAsync(byte[] source, AiRequest request,
        AiSettings settings, CancellationToken cancel)
    {
        // A failed attempt is retried when the booth owner asked for retries;
        // a refused one never is.
        var attempts = settings.RetryOnFailure ? 2 : 1;
        var result = AiResult.Failed("not attempted", TimeSpan.Zero);
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // A fresh linked source per attempt gives each attempt its own full timeout; it is
            // disposed at the end of the iteration.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Worked example: TimeoutSeconds 3 waits 5 seconds; TimeoutSeconds 30 waits 30.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, settings.TimeoutSeconds)));
            var started = Clock.Invoke();
            var timedOut = false;
            try
            {
                result = await _aiTransformer!.TransformAsync(source, request, timeout.Token);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw; // session left behind; nothing to record, nothing to retry
            }
            catch (OperationCanceledException)
            {
                timedOut = true; // our timeout passing is still a failure to record
                result = AiResult.Failed(
                    $"no answer within {settings.TimeoutSeconds} seconds", Clock.Invoke() - started);
            }
            catch (Exception ex)
            {
                result = AiResult.Failed(ex.Message, Clock.Invoke() - started);
            }

            // Applied and Refused answers return at once; only a failure can loop.
            if (result.Outcome != AiOutcome.Failed)
            {
                return result;
            }

            if (timedOut)
            {
                return result; // a wait that already cost its whole timeout is not taken twice
            }
        }

        return result;
    }

    /// <summary>
    /// Put the finished photo beside the original on disk, at the path
    /// <see cref="SessionArchive.AiPathFor"/> gives for it. Best-effort: a disk
    /// that cannot take it is reported, not thrown.
    /// </summary>
    private void WriteAiPhoto(string originalPath, byte[] photo)
    {
        try
        {
            // An existing AI file at that path is overwritten.
            File.WriteAllBytes(SessionArchive.AiPathFor(originalPath), photo);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                "Saving an AI photo failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Wait for every AI job still running; concurrent jobs are awaited
    /// together, so the wait costs only the slowest of them. Back-stopped at
    /// the timeout times the allowed attempts, plus five seconds: after that
    /// the session goes on with what it has.
    /// </summary>
    private async Task AwaitAiAsync(CancellationToken ct)
    {
        Task[] jobs;
        lock (_aiLock)
        {
            jobs = _aiJobs.Values.Where(j => !j.IsCompleted).ToArray();
        }

        if (jobs.Length == 0)
        {
            return;
        }

        // Worked example: TimeoutSeconds 30 with retries on gives 30 × 2 + 5 = 65 seconds;
        // TimeoutSeconds 2 with retries off gives 5 × 1 + 5 = 10 seconds.
        var cap = TimeSpan.FromSeconds(Math.Max(5, _profile.Ai.TimeoutSeconds) *
                                       (_profile.Ai.RetryOnFailure ? 2 : 1) + 5);
        var all = Task.WhenAll(jobs);
        using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Jobs still running when the cap passes are not cancelled here; they finish on their own.
        var first = await Task.WhenAny(all, Task.Delay(cap, giveUp.Token));
        giveUp.Cancel(); // stop the timer if the jobs won the race
        if (first != all)
        {
            ct.ThrowIfCancellationRequested(); // the give-up timer is not our caller's cancellation
        }
    }

    /// <summary>
    /// Aim the AI work at the filter that is selected *now*. A job is always
    /// the result of one filter's prompt, so when the guest changes filters
    /// everything started for the old one is cancelled and the photos are
    /// processed again. Does nothing unless AI is ready.
    /// </summary>
    private void RestartAiIfFilterChanged()
    {
        if (!AiReady)
        {
            return;
        }

        var filter = ActiveAiFilter?.Id;
        int[] indexes;
        lock (_aiLock)
        {
            // _aiFilterInFlight, not "what is running now": the trigger that
            // calls this usually arrives before the job has been started at
            // all, and the check here must keep it.
            if (string.Equals(filter, _aiFilterInFlight, StringComparison.OrdinalIgnoreCase)
                && (_aiJobs.Count > 0 || filter == null))
            {
                return; // already being done for this filter (or none at all)
            }

            // Replacing the source gives new jobs a token the old Cancel does not reach. Results
            // of old jobs are then kept out by their cancelled token.
            if (_aiJobs.Count > 0)
            {
                _aiCancel.Cancel();
                _aiCancel = new CancellationTokenSource();
                _aiJobs.Clear();
                _aiOutputs.Clear();
                _aiOutcomes.Clear();
                _composedSessionImage = null;
                _composedAnimation = null;
            }

            _aiFilterInFlight = filter;
            // The snapshot is taken under the lock; StartAiIfWanted is called outside it because
            // it takes the lock itself and may raise events.
            indexes = _aiSources.Keys.OrderBy(i => i).ToArray();
        }

        if (filter == null)
        {
            return; // nothing selected any more; the prepared photos stand
        }

        // Same order as taking them.
        foreach (var index in indexes)
        {
            StartAiIfWanted(index);
        }
    }

    /// <summary>
    /// Hand this session's still-running AI jobs to the late-delivery table, so
    /// their results can still be used after the session left the active
    /// surface.
    /// </summary>
    private void HandOverLateAi(BoothSession session)
    {
        lock (_aiLock)
        {
            // Only unfinished jobs become pending; results already in are copied along.
            var pending = _aiJobs
                .Where(kv => !kv.Value.IsCompleted)
                .Select(kv => kv.Key)
                .ToHashSet();
            if (pending.Count == 0)
            {
                return;
            }

            // The dictionaries are copied so that ForgetAi clearing the live ones does not empty
            // this record.
            _lateAiSessions[session.Id] = new LateAiSession(
                session,
                SessionDirectory(session),
                PhotosSoFar(),
                new Dictionary<string, string>(PrintTokens, StringComparer.OrdinalIgnoreCase),
                new Dictionary<int, byte[]>(_aiOutputs),
                pending);
        }
    }

    /// <summary>
    /// One of a session's pictures is finished while everything else may have
    /// moved on: put it on disk, and when it is the last one pending, redo the
    /// composed strip from the original-or-filtered mix and then tell everyone
    /// once.
    /// </summary>
    private void FinishLateAi(BoothSession session, int index, byte[]? finished)
    {
        LateAiSession late;
        bool last;
        lock (_aiLock)
        {
            if (!_lateAiSessions.TryGetValue(session.Id, out late!))
            {
                return;
            }

            // The entry is removed when the last pending result arrives, so the strip is redone
            // and AiSessionUpdated raised once for the handed-over session.
            late.Pending.Remove(index);
            last = late.Pending.Count == 0;
            if (last)
            {
                _lateAiSessions.Remove(session.Id);
            }
        }

        if (finished != null)
        {
            try
            {
                // _photoPaths leaves with the session, so find the photo's
                // file by its place in the session folder.
                var photoFiles = Directory.EnumerateFiles(late.Directory, "*.jpg")
                    .Where(p => !SessionArchive.IsAiPhoto(p))
                    .Where(p => !string.Equals(Path.GetFileName(p), "session.jpg", StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(Path.GetFileName(p), "session-original.jpg",
                                 StringComparison.OrdinalIgnoreCase))
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // An index past the files found writes nothing.
                if (index < photoFiles.Count)
                {
                    File.WriteAllBytes(SessionArchive.AiPathFor(photoFiles[index]), finished);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                    "Saving a late AI photo failed: " + ex.Message));
            }
        }

        if (!last)
        {
            return;
        }

        // Without any AI output or composer, the session.jpg already on disk stays as it is.
        if (late.Outputs.Count > 0 && _sessionImageComposer is { } composer)
        {
            try
            {
                // Array.Clone is shallow: it copies the references. Replacing entries here leaves
                // late.Originals unchanged.
                var photos = (byte[][])late.Originals.Clone();
                foreach (var (i, jpg) in late.Outputs)
                {
                    if (i < photos.Length)
                    {
                        photos[i] = jpg;
                    }
                }

                File.WriteAllBytes(Path.Combine(late.Directory, "session.jpg"),
                    composer.Compose(photos, late.Tokens));
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                    "Redoing the strip with late AI photos failed: " + ex.Message));
            }
        }

        AiSessionUpdated?.Invoke(this, session.Code);
    }

    /// <summary>Drop all AI bookkeeping (retake of everything, session reset).</summary>
    private void ForgetAi()
    {
        lock (_aiLock)
        {
            // Jobs for the work being discarded are cancelled — unless some
            // were handed over to a late session that might still need them.
            if (_lateAiSessions.Count == 0)
            {
                _aiCancel.Cancel();
            }

            // Jobs started after the reset always get a token unrelated to the discarded work.
            // When late sessions exist the old token is left uncancelled, so their jobs run on.
            _aiCancel = new CancellationTokenSource();
            _aiSources.Clear();
            _photoPaths.Clear();
            _discardedPaths.Clear();
            _aiOutputs.Clear();
            _aiJobs.Clear();
            _aiOutcomes.Clear();
            _aiGeneration.Clear();
            _aiFilterInFlight = null;
            _aiSkipReported = false;
        }
    }

    /// <summary>
    /// The finished animation for this session, or <c>null</c> when the active
    /// profile has no animator or no photos exist yet. Only ever built for a
    /// session that asked for it (<see cref="CaptureModes.IsAnimation"/>),
    /// and built once.
    /// </summary>
    public byte[]? TryGetSessionAnimation()
    {
        if (_animator == null || PhotoCountSoFar() == 0)
        {
            return null;
        }

        if (!CaptureModes.IsAnimation(SelectedCapture))
        {
            return null;
        }

        return ComposeAnimationOnce(CaptureModes.AnimationOf(SelectedCapture), CurrentCapture.FrameDelayMs,
            CurrentCapture.MaxWidth);
    }

    /// <summary>Composed once per session, under whoever asks first.</summary>
    private byte[] ComposeAnimationOnce(SessionAnimation kind, int frameDelayMs, int maxWidth)
    {
        // Held while composing, so concurrent callers wait and then get the cached result.
        lock (_animationLock)
        {
            if (_composedAnimation != null)
            {
                return _composedAnimation;
            }

            var photos = PhotosForOutput();
            var composed = _animator!.Compose(photos, kind, frameDelayMs, maxWidth);
            // The arrays are compared by reference, so the result is cached only if no photo was
            // swapped (for example by an AI result arriving) while it was being composed.
            // Otherwise the next caller composes again.
            if (photos.SequenceEqual(PhotosForOutput()))
            {
                _composedAnimation = composed;
            }

            return composed;
        }
    }

    /// <summary>
    /// The moment the last shot is in: once the AI work is done, compose the
    /// animation and hand the QR delivery its payload ahead of time, so the
    /// answer is already on its way when the guest asks for it. This runs off
    /// the capture path.
    /// </summary>
    private void PrepareSendEarly()
    {
        if (ShotsOutstanding(WantedShots) > 0)
        {
            return;
        }

        var qr = _profile.Cloud.Enabled && _deliveryProviders.TryGetValue("Qr", out var provider)
            ? provider
            : null;
        var animated = _animator != null && CaptureModes.IsAnimation(SelectedCapture);
        if (qr == null && !animated)
        {
            return; // nothing here needs composing early (prints compose when asked)
        }

        var walk = CurrentWalk;
        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None: the wait is bounded only by AwaitAiAsync's cap.
                await AwaitAiAsync(CancellationToken.None);
                if (walk != CurrentWalk)
                {
                    return; // the surface was left behind while filters were still finishing
                }

                TryGetSessionAnimation(); // cached for whoever sends it
                if (qr != null)
                {
                    // The animation wins over the still when this session
                    // delivers one.
                    var payload = DeliveryPayload();
                    // Checked again because composing the payload can take a while.
                    if (walk == CurrentWalk)
                    {
                        qr.Prepare(payload);
                    }
                }
            }
            catch (Exception)
            {
                // best-effort: the Send action does the proper delivery itself
            }
        });
    }

    /// <summary>The recorded clip, when this session's capture produced one.</summary>
    public byte[]? TryGetSessionVideo()
    {
        var path = _recordedVideoPath;
        if (path == null || !CaptureModes.IsVideo(SelectedCapture))
        {
            return null;
        }

        try
        {
            // Only a successful read is cached; after a failure the next call reads again.
            return _recordedVideoBytes ??= File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                "Reading the recorded clip failed: " + ex.Message));
            return null;
        }
    }

    /// <summary>
    /// The recorded clip's file, when this session's capture produced one —
    /// callers can stream it instead of holding it in memory.
    /// </summary>
    public string? SessionVideoPath
    {
        get
        {
            if (!CaptureModes.IsVideo(SelectedCapture))
            {
                return null;
            }

            return _recordedVideoPath;
        }
    }

    /// <summary>
    /// Write the finished animation into the session folder as session.gif.
    /// Best-effort, like <see cref="WriteAiPhoto"/>: a disk that cannot be
    /// reached is reported, not thrown.
    /// </summary>
    private void SaveAnimationToDisk(BoothSession session)
    {
        var animation = TryGetSessionAnimation();
        if (animation == null)
        {
            return;
        }

        try
        {
            var directory = SessionDirectory(session);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "session.gif"), animation);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                "Saving the session animation failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Write one photo to the booth's session folder and return its path, or
    /// <c>null</c> when something stopped the write (a full disk must never
    /// stop the session). <paramref name="exactPath"/>, when given, is written
    /// as is.
    /// </summary>
    private string? SavePhotoToDisk(byte[] photoBytes, string? exactPath = null)
    {
        try
        {
            if (exactPath != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(exactPath)!);
                File.WriteAllBytes(exactPath, photoBytes);
                return exactPath;
            }

            // With sequential numbering on, names count up per session folder;
            // otherwise they carry the time to the millisecond.
            var fileNaming = _profile.FileNaming;
            var dir = SessionDirectory(CurrentSession);
            Directory.CreateDirectory(dir);
            string name;
            if (fileNaming.SequentialNumbering)
            {
                // Worked example: prefix "IMG" and number 12 give IMG00012.jpg.
                name = $"{fileNaming.FilenamePrefix}{NextSequenceNumber(dir, fileNaming.FilenamePrefix):D5}.jpg";
            }
            else
            {
                // Local time, so the names follow the booth's clock.
                name = $"{fileNaming.FilenamePrefix}{DateTime.Now:yyyyMMdd_HHmmssfff}.jpg";
            }
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, photoBytes);
            return path;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "We couldn't save that photo.",
                "Saving photo to disk failed: " + ex.Message));
            return null;
        }
    }

    /// <summary>
    /// The next number in one session folder's sequence, continuing past
    /// anything already there. One directory listing per folder, then plain
    /// increments.
    /// </summary>
    private int NextSequenceNumber(string directory, string prefix)
    {
        if (_nextSequenceByDirectory.TryGetValue(directory, out var next))
        {
            _nextSequenceByDirectory[directory] = next + 1;
            return next;
        }

        // Only the first call for a folder lists it; later numbers come from the cache, so files
        // that appear there afterwards are not counted. A name whose part after the prefix is not
        // a whole number is skipped.
        var highest = 0;
        foreach (var existing in Directory.EnumerateFiles(directory, prefix + "*.jpg"))
        {
            var stem = Path.GetFileNameWithoutExtension(existing.AsSpan());
            if (stem.Length > prefix.Length && int.TryParse(stem[prefix.Length..], out var n) && n > highest)
            {
                highest = n;
            }
        }

        // Worked example: with IMG00007.jpg as the highest file in the folder, this call returns 8
        // and the next call for the folder returns 9.
        _nextSequenceByDirectory[directory] = highest + 2; // this call hands out highest + 1
        return highest + 1;
    }

    /// <summary>
    /// Pays out a countdown: a tick per second with the whole seconds left,
    /// then a zero tick. Each tick carries the photo's number and how many
    /// photos there will be.
    /// </summary>
    private async Task RunCountdownAsync(int totalMs, CancellationToken ct)
    {
        var photoNumber = NextPhotoNumber();
        // A frame count of zero or less is shown as one photo.
        var photoCount = Math.Max(1, CurrentCapture.FrameCount);
        // A zero or negative length still raises the single zero tick, so the shot is taken at
        // once.
        if (totalMs <= 0)
        {
            CountdownTicked?.Invoke(this, new CountdownTick(0, photoNumber, photoCount));
            return;
        }

        var remaining = totalMs;
        while (remaining > 0)
        {
            // Worked example: totalMs 2500 ticks 3, 2 and 1 after waits of 1000, 1000 and 500 ms,
            // then the zero tick. A cancelled delay throws, so no zero tick follows.
            CountdownTicked?.Invoke(this, new CountdownTick((int)Math.Ceiling(remaining / 1000.0), photoNumber, photoCount));
            var slice = Math.Min(1_000, remaining);
            await Task.Delay(slice, ct);
            remaining -= slice;
        }

        CountdownTicked?.Invoke(this, new CountdownTick(0, photoNumber, photoCount));
    }

    /// <summary>
    /// The assembled strip for this session, or <c>null</c> while there is
    /// nothing to print yet. Profiles without a composer hand back the last
    /// captured photo.
    /// </summary>
    public byte[]? TryGetSessionImage() => PhotoCountSoFar() == 0 ? null : ComposeSessionImage();

    /// <summary>Same idea for the printers' animated GIF.</summary>
    public byte[]? TryGetPhotosAnimation()
    {
        if (CaptureModes.IsAnimation(SelectedCapture))
        {
            return TryGetSessionAnimation();
        }

        if (_animator == null || PhotoCountSoFar() == 0 || CaptureModes.IsVideo(SelectedCapture))
        {
            return null;
        }

        // Not an animated capture: build a GIF from the photos with the GIF
        // mode's settings.
        var modeSettings = _profile.CaptureModes.Resolve(SessionKind.Gif, _profile.Session);
        return ComposeAnimationOnce(SessionAnimation.Gif, modeSettings.FrameDelayMs, modeSettings.MaxWidth);
    }

    /// <summary>
    /// Remember the chosen number; a quantity picker also sets the copies to
    /// print, and a picker with a save-as name keeps it in the session values
    /// (<see cref="_values"/>).
    /// </summary>
    private void KeepNumber(NumberPrompt prompt, int picked)
    {
        ChosenNumber = picked;
        if (prompt.Meaning == NumberMeaning.PrintCount)
        {
            // Clamp here so the printer never gets asked for more than the
            // profile allows.
            RequestedCopies = Math.Clamp(picked, 1, Math.Max(1, _profile.PrintOptions.MaxCopies));
            _printAmount = null; // the new number wins over an earlier choice button
        }

        var key = SessionValueCatalog.CleanName(prompt.SaveAs);
        if (!string.IsNullOrEmpty(key))
        {
            // Invariant culture, so KeepPickerStart parses it back the same way on any system
            // culture.
            _values[key] = picked.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Raised even when the value did not change.
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Answer the active screen's number picker: keep the guest's pick (snapped
    /// to what the picker offers) and, when that changed where the price comes
    /// from, withdraw what was offered for the old price.
    /// </summary>
    public async Task<int?> PickNumberAsync(int value, CancellationToken ct = default)
    {
        var picker = CurrentScreen.NumberPicker;
        if (picker == null)
        {
            return null; // no picker here (button left over from another screen)
        }

        var prompt = AsOffered(picker);
        // Read before the number is kept, so a change in price source caused by this pick can be
        // detected.
        var pricedBefore = ArmedPriceSource;
        var picked = prompt.Snap(value);
        KeepNumber(prompt, picked);
        await WithdrawIfPriceSourceChangedAsync(pricedBefore, ct);
        return picked;
    }

    /// <summary>
    /// Arriving at a picker seeds it: with the value already kept under the
    /// picker's save-as name, when there is one, otherwise with the picker's
    /// safe start — snapped to what the picker offers.
    /// </summary>
    private void KeepPickerStart(Screen screen)
    {
        var prompt = screen.NumberPicker;
        if (prompt == null)
        {
            return;
        }

        var picker = AsOffered(prompt);
        // A held value that does not parse falls back to the safe start. Either way the value is
        // snapped, since it may have been kept by a picker with a different range.
        var chosen = SessionValueCatalog.CleanName(picker.SaveAs) is { Length: > 0 } key
            && _values.TryGetValue(key, out var held) && int.TryParse(held, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var picked)
            ? picked
            : picker.SafeStart();
        KeepNumber(picker, picker.Snap(chosen));
    }

    /// <summary>
    /// The bytes to deliver / print / send on this session, in the format the
    /// pressed button asked for. Whichever format the guest's choice produced
    /// is what gets everything that follows; the composer-less profiles' one
    /// photo answers both choices.
    /// </summary>
    private byte[] DeliveryPayload(DeliveryContent send = DeliveryContent.Photos)
    {
        if (send == DeliveryContent.Gif)
        {
            // Falls back to the strip when no GIF can be built (no animator, no photos, or a video
            // capture).
            return TryGetPhotosAnimation() ?? ComposeSessionImage();
        }

        if (CaptureModes.IsVideo(SelectedCapture))
        {
            return TryGetSessionVideo() ?? ComposeSessionImage();
        }

        // The capture's own animation wins over the still image when this
        // session delivers one; still-only captures always deliver the
        // strip/photo.
        if (CaptureModes.IsAnimation(SelectedCapture) && CurrentCapture.DeliverAnimation)
        {
            var animation = TryGetSessionAnimation();
            if (animation != null)
            {
                return animation;
            }
        }

        return ComposeSessionImage();
    }

    /// <summary>
    /// Make a just-entered screen's own QR code, off the action path, while
    /// the guest reads the screen — so their next press shows it instead of a
    /// wait.
    /// </summary>
    private async Task MakeScreenQrAsync(Screen screen, int walk, CancellationToken ct)
    {
        if (!_deliveryProviders.TryGetValue("Qr", out var provider)
            || PhotoCountSoFar() == 0)
        {
            return; // no QR delivery on this booth
        }

        try
        {
            await AwaitAiAsync(ct);
            // Both the walk and the exact screen instance must still match; returning to the same
            // screen later starts a new walk.
            if (walk != CurrentWalk || !ReferenceEquals(CurrentScreen, screen))
            {
                return; // they walked on; this code belongs to someone who is gone
            }

            // The QR provider takes no recipient, hence the empty string.
            await provider.SendAsync("", DeliveryPayload(), ct);
            DeliveryTriggered?.Invoke(this, "Qr");
        }
        catch (OperationCanceledException)
        {
            // they walked on; a later press makes its own code
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Delivery, "",
                $"Making the QR code on '{screen.Id}' failed: " + ex.Message));
        }
    }

    /// <summary>
    /// The composed strip for this session: composed once, then reused by
    /// preview, printer and QR code. A profile without a composer (or a video
    /// capture) passes the last photo through unchanged; if composing fails,
    /// the last photo is sent instead.
    /// </summary>
    private byte[] ComposeSessionImage()
    {
        if (_composedSessionImage != null)
        {
            return _composedSessionImage;
        }

        if (_sessionImageComposer is { } composer && !CaptureModes.IsVideo(SelectedCapture))
        {
            try
            {
                // Composed once and reused until an AI result or filter restart drops the cache.
                _composedSessionImage = composer.Compose(PhotosForOutput(), PrintTokens);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Delivery,
                    "We're sending your last photo instead of the full strip.",
                    "Composing the session image failed: " + ex.Message));
                var photos = PhotosForOutput();
                // The fallback is cached too, so a failing composer is reported once rather than
                // on every request.
                _composedSessionImage = photos[^1];
            }
        }
        else
        {
            // Indexing the last photo needs at least one; TryGetSessionImage and MakeScreenQrAsync
            // check PhotoCountSoFar first.
            var photos = PhotosForOutput();
            // Passed through uncached, so a newer photo always shows.
            return photos[^1];
        }

        return _composedSessionImage;
    }

    /// <summary>
    /// Let work run on its own and report a failure through
    /// <see cref="ErrorOccurred"/>.
    /// </summary>
    private void RunDetached(Task work, string what)
    {
        // Only faulted work is reported; cancelled or successful work says nothing. Reading
        // Exception marks the fault observed. TaskScheduler.Default runs the report on the thread
        // pool whatever the caller's scheduler is.
        _ = work.ContinueWith(finished =>
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage,
                "Something went wrong. Please tell an attendant.",
                what + " failed: " + finished.Exception?.GetBaseException().Message));
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Moves to the named screen; an id the profile lacks is reported rather than thrown.
    /// </summary>
    private async Task GoToScreenAsync(string screenId, CancellationToken ct)
    {
        var target = _profile.FindScreen(screenId);
        if (target == null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                $"A button points at screen '{screenId}', which is not in this profile."));
            return;
        }

        await EnterScreenAsync(target, ct);
    }
}
