using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Printing.Video;

namespace GalnoRel.Printing;

/// <summary>Records short clips with Windows Media Foundation, No extra downloads.</summary>
/// <remarks>
/// <para>One picture arrives about every 66 ms, while a heavy filter can take longer than that to
/// apply. Encoding on the session's own thread would hold up the camera; so the pictures and the
/// sound are only queued together, and handed to encoding code on a thread of its own.
/// </para>
/// <para>
/// The encoding code sets the pictures into the video one at a time, so its output grows as it will
/// be played back rather than all at once.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MediaFoundationVideoRecorder : IVideoRecorder
{
    /// <summary>
    /// A recording is given up rather than left hanging when no picture has arrived in this long.
    /// </summary>
    static readonly TimeSpan NoFramesGiveUp = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How many pictures may wait for the encoding thread; beyond this a new picture is dropped, so a
    /// PC that cannot keep up loses a picture now and then rather than running out of memory.
    /// </summary>
    const int MaxQueuedFrames = 12;

    /// <summary>The still for printing and sharing is taken here, as a proportion of the clip.</summary>
    const double PosterAt = 0.4;

    readonly ICameraProvider _camera;
    readonly Action<string>? _log;
    readonly MicrophoneCapture.Opener _openMicrophone;
    readonly WriterOpener _openWriter;
    int _busy;

    /// <summary>How the encoding code is opened: an <see cref="Mp4Writer"/>, or a test's stand-in.</summary>
    internal delegate Mp4Writer WriterOpener(string path, int width, int height, int fps, int bitRate, (int, int)? audio);

    public MediaFoundationVideoRecorder(ICameraProvider camera, Action<string>? log = null)
        : this(camera, log, MicrophoneCapture.TryStart, (path, width, height, fps, bitRate, audio) => new Mp4Writer(path, width, height, fps, bitRate, audio))
    {
    }

    /// <summary>The tests hand in stand-ins for the sound card and Windows' encoder.</summary>
    internal MediaFoundationVideoRecorder(ICameraProvider camera, Action<string>? log, MicrophoneCapture.Opener openMicrophone, WriterOpener openWriter)
    {
        ArgumentNullException.ThrowIfNull(camera);
        _camera = camera;
        _log = log;
        _openMicrophone = openMicrophone;
        _openWriter = openWriter;
    }

    /// <summary>
    /// One picture or piece of sound due for the clip. Pictures and sound are kept in the one queue
    /// so the encoding code receives them in the order in which they were made.
    /// </summary>
    abstract record Item(long Ticks);

    sealed record FrameItem(long Ticks, byte[] Jpeg) : Item(Ticks);

    sealed record SoundItem(long Ticks, byte[] Pcm) : Item(Ticks);

    public async Task<RecordedVideo> RecordAsync(
        VideoRecordingRequest request,
        Action<TimeSpan>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only one clip may be recorded at a time. The flag is cleared by whichever path disposes
        // the queue: after the encoding finishes, or in the failure branch below.
        if (Interlocked.Exchange(ref _busy, 1) != 0)
            throw new InvalidOperationException("A clip is already being recorded.");

        // Out-of-range requests are pulled into range rather than refused. For example, 0 seconds
        // becomes 1, and 60 fps becomes 30.
        var seconds = Math.Clamp(request.Seconds, 1, 600);
        var fps = Math.Clamp(request.FramesPerSecond, 10, 30);
        var maxWidth = Math.Clamp(request.MaxWidth, 320, 1920);
        var length = TimeSpan.FromSeconds(seconds);
        var lengthTicks = length.Ticks;

        // The queue itself has no bound. Pictures are limited by the queuedFrames count, and sound
        // is not limited at all.
        var queue = new BlockingCollection<Item>();
        var queuedFrames = 0;
        var dropped = 0;
        var framesSeen = 0;
        var clock = new Stopwatch();
        var recording = false;
        // The camera's live-view setting is put back to this value once recording ends.
        var wantedBefore = _camera.LiveViewWanted;
        MicrophoneCapture? microphone = null;
        long soundBytes = 0;
        Task<RecordedVideo>? encoding = null;
        var recordedToTheEnd = false;

        void OnFrame(object? sender, byte[] jpeg)
        {
            if (!Volatile.Read(in recording)) return;            // before recording, or finishing
            Interlocked.Increment(ref framesSeen);

            var at = clock.Elapsed;
            // Pictures stamped past the length never reach the queue, so the clip does not
            // overrun.
            if (at > length) return;                            // just past the end

            // The count is raised before it is checked, so two threads cannot both slip under the
            // limit. With 12 already waiting, a 13th picture is dropped and the count is put back.
            if (Interlocked.Increment(ref queuedFrames) > MaxQueuedFrames)
            {
                Interlocked.Decrement(ref queuedFrames);        // too far behind: drop, do not queue
                Interlocked.Increment(ref dropped);
                return;
            }
            // Add throws once the queue is closed or disposed. The count is then put back, because
            // this picture will never be taken.
            try { queue.Add(new FrameItem(at.Ticks, jpeg)); }
            catch { Interlocked.Decrement(ref queuedFrames); }
        }

        try
        {
            _camera.LiveViewWanted = true;
            _camera.RecordingFps = fps;

            _camera.LiveFrameAvailable += OnFrame;

            if (request.RecordSound)
            {
                microphone = _openMicrophone(request.Microphone, pcm =>
                {
                    if (!Volatile.Read(in recording)) return;        // before recording, or finishing
                    // Timed by the amount of sound taken so far, on the same axis as the pictures.
                    var ticks = soundBytes * TimeSpan.TicksPerSecond / 96000;
                    soundBytes += pcm.Length;
                    // Sound does not count against MaxQueuedFrames. Only pictures can be dropped.
                    try { queue.Add(new SoundItem(ticks, pcm)); }
                    catch { /* past the end */ }
                }, out var microphoneError);

                if (microphone is null)
                    _log?.Invoke("Recording without sound: " + microphoneError + ".");
            }
            var withSound = microphone is not null;

            // The encoding thread starts before the clock, so it is already waiting when the first
            // picture is queued.
            encoding = RunOnOwnThread(() => Encode(
                queue, request, fps, maxWidth, withSound,
                lengthTicks: () => Volatile.Read(ref lengthTicks),
                frameTaken: () => Interlocked.Decrement(ref queuedFrames)));

            // The clock runs before recording is switched on. Otherwise a picture could be stamped
            // from a clock that has not started yet.
            clock.Start();
            Volatile.Write(ref recording, true);

            // Wait for the end of the clip—or for the encoding thread to give up, which means
            // something went wrong and there is no point recording on towards a length that is
            // never reached.
            using var wake = CancellationTokenSource.CreateLinkedTokenSource(ct, request.Finish);
            // An encoding that ends early has failed. Its failure is rethrown by the await further
            // down.
            while (clock.Elapsed < length && !encoding.IsCompleted && !request.Finish.IsCancellationRequested)
            {
                progress?.Invoke(clock.Elapsed);

                // This throws into the finally block with recordedToTheEnd still false, so the
                // encoding is wound down, not awaited.
                if (clock.Elapsed > NoFramesGiveUp && Volatile.Read(ref framesSeen) == 0)
                    throw new InvalidOperationException("The camera sent no pictures while recording.");

                var remaining = length - clock.Elapsed;
                // Waits never exceed 500 ms, so progress and the no-pictures check run at least
                // twice a second. The last wait ends at the clip's length.
                var wait = TimeSpan.FromMilliseconds(Math.Min(500, remaining.TotalMilliseconds));
                // The linked token lets a finish request cut the wait short. Only cancellation
                // through ct escapes as an exception.
                try { await Task.Delay(wait, wake.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* woken to check the finish signal */ }
            }
            ct.ThrowIfCancellationRequested();
            if (clock.Elapsed < length)
                // Finished early by request: the clip is only as long as it came to.
                Volatile.Write(ref lengthTicks, clock.Elapsed.Ticks);
            recordedToTheEnd = true;
        }
        finally
        {
            // Switched off first, so neither callback adds anything after the queue is closed
            // below.
            Volatile.Write(ref recording, false);
            _camera.LiveFrameAvailable -= OnFrame;
            _camera.RecordingFps = 0;
            _camera.LiveViewWanted = wantedBefore;

            // The microphone runs for as long as the clip, no longer. Stopping it is a call into
            // Windows that may take a moment, and it may deliver the odd buffer while stopping, so
            // recording is switched back on for the cost of that call and no more.
            if (microphone is not null)
            {
                // Read before the microphone stops, so the log compares sound against the pictures
                // actually taken.
                var pictureTime = clock.Elapsed;
                Volatile.Write(ref recording, true);
                try { microphone.Stop(); }
                catch (Exception) { /* stopping is best effort: the clip finishes either way */ }
                Volatile.Write(ref recording, false);
                microphone.Dispose();

                // On a long clip, how far the sound and the pictures drifted apart is worth knowing.
                if (pictureTime > TimeSpan.FromSeconds(30))
                {
                    _log?.Invoke($"Recording timing: sound ran {soundBytes / 96000d:0.000} s " +
                                 $"against {pictureTime.TotalSeconds:0.000} s of picture.");
                }
            }

            // Letting the encoding go on to the end after a failed or cancelled recording would
            // write the whole clip out first: so close the queue and let it wind down.
            queue.CompleteAdding();
            if (!recordedToTheEnd)
            {
                // The encoding thread never started, so nothing else holds the queue and it can go
                // at once.
                if (encoding is null)
                {
                    queue.Dispose();
                    Interlocked.Exchange(ref _busy, 0);
                }
                else
                    // Disposing the queue would throw inside the encoding thread while it still
                    // reads it, so it is disposed once the encoding has let go of it.
                    _ = encoding.ContinueWith(
                        t =>
                        {
                            // Reading Exception marks the failure as observed, so it is not
                            // reported as an unobserved task exception.
                            _ = t.Exception;                        // observed: the failure is being discarded
                            queue.Dispose();
                            Interlocked.Exchange(ref _busy, 0);
                        },
                        TaskScheduler.Default);
            }
        }

        try
        {
            // Reached only when recording ran to its end or was finished on request, so the
            // encoding was started.
            var video = await encoding.ConfigureAwait(false);
            if (dropped > 0)
                _log?.Invoke($"Recorded {video.FrameCount} frames; {dropped} were dropped because the PC could not keep up.");
            return video;
        }
        finally
        {
            queue.Dispose();
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Runs the encoding on a thread of its own, with no synchronisation context.</summary>
    static Task<RecordedVideo> RunOnOwnThread(Func<RecordedVideo> work)
    {
        // Continuations run asynchronously, so the awaiting code never resumes on the encoder
        // thread inside SetResult.
        var done = new TaskCompletionSource<RecordedVideo>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        })
        {
            // As a background thread it does not keep the process alive at exit.
            IsBackground = true,
            Name = "Video encoder",
        };
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Writes the queued pictures, each treated for the clip, and the queued sound, until the queue
    /// is closed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A picture already in the queue when recording stops may be a little older than the last one
    /// written, and would be given that older time unless it is pushed forward; so every picture is
    /// written at least a tick after the one before it.
    /// </para>
    /// <para>
    /// The length is read as it goes, because recording can end before the clip does: sound past
    /// the end, shortened or not, is dropped.
    /// </para>
    /// <para>
    /// The poster is the first picture written at or past the poster moment; failing that, the last
    /// picture written.
    /// </para>
    /// </remarks>
    RecordedVideo Encode(
        BlockingCollection<Item> queue,
        VideoRecordingRequest request,
        int fps, int maxWidth, bool withSound, Func<long> lengthTicks, Action frameTaken)
    {
        Mp4Writer? writer = null;
        FrameTreatment? treatment = null;

        // Sound can arrive before the first picture whose dimensions decide how the file is made:
        // it is held here until then, as long as it is not past the end of the clip.
        var waitingSound = new List<SoundItem>();

        byte[]? poster = null;
        var written = 0;
        long lastTicks = -1;
        // At 15 fps, one frame lasts 10,000,000 / 15 = 666,666 ticks, about 66.7 ms.
        var frameTicks = TimeSpan.TicksPerSecond / fps;
        // This is fixed from the full length. For a 10 s clip it is 4 s. A clip finished at 3 s
        // never reaches it, so the last picture becomes the poster.
        var posterTicks = (long)(lengthTicks() * PosterAt);
        var wroteSound = false;
        var filterId = request.CurrentFilter is not null ? request.CurrentFilter() : request.FilterId;
        try
        {
            foreach (var item in queue.GetConsumingEnumerable())
            {
                if (item is SoundItem sound)
                {
                    // The length is read again for each item, so sound after an early finish is
                    // dropped.
                    if (sound.Ticks >= lengthTicks()) continue;             // past the end of the clip
                    if (writer is null) waitingSound.Add(sound);            // not started yet: see above
                    else WriteSound(writer, sound, ref wroteSound);
                    continue;
                }

                var frame = (FrameItem)item;
                // The picture leaves the queue count before it is decoded, so an undecodable
                // picture still frees its place.
                frameTaken();
                Bitmap picture;
                try
                {
                    using var stream = new MemoryStream(frame.Jpeg, writable: false);
                    // The copy no longer depends on the stream, which closes at the end of this block.
                    using var loaded = new Bitmap(stream);
                    picture = new Bitmap(loaded);
                }
                catch (Exception) { continue; }   // one bad picture must not end the recording

                using (picture)
                {
                    if (writer is null)
                    {
                        // The size of the first picture decides the file. Nothing is written before
                        // it, so there is nothing to cut off the start or leave blank.
                        treatment = FrameTreatment.For(picture, maxWidth, request.Framing, request.Adjustments, filterId, request.Watermark, request.Shape, request.CustomFilters);
                        writer = _openWriter(
                            request.OutputPath, treatment.Width, treatment.Height,
                            fps, BitRate(treatment.Width, treatment.Height, fps),
                            audio: withSound ? (48000, 1) : null);
                        // Held sound is written in the order it arrived, before any picture.
                        foreach (var held in waitingSound) WriteSound(writer, held, ref wroteSound);
                        waitingSound.Clear();
                    }
                    else if (request.CurrentFilter is not null)
                    {
                        // Which effect a clip has may change between pictures: so the picture is
                        // still treated in full, only through the effect in force at its moment.
                        var current = request.CurrentFilter();
                        // The filter is swapped only when its id actually changes, compared
                        // ordinally.
                        if (!string.Equals(current, filterId, StringComparison.Ordinal))
                        {
                            filterId = current;
                            treatment!.UseFilter(current);
                        }
                    }

                    // The first picture is written at the start; a picture already past where the
                    // last one was written is given its own time; one left behind is pushed a tick on.
                    var at = written == 0 ? 0 : Math.Max(frame.Ticks, lastTicks + 1);
                    var surface = treatment!.Treat(picture);
                    writer.WriteVideo(surface, at, frameTicks);
                    lastTicks = at;
                    written++;

                    // Surface holds the picture just treated, so the poster matches the written
                    // frame.
                    if (poster is null && at >= posterTicks)
                        poster = JpegEncoder.Encode(treatment.Surface);
                }
            }

            if (writer is null || written == 0)
                throw new InvalidOperationException("The camera sent no pictures while recording.");

            poster ??= JpegEncoder.Encode(treatment!.Surface);
            writer.Finish();

            return new RecordedVideo(
                request.OutputPath, poster,
                Duration: TimeSpan.FromTicks(Math.Max(lastTicks + frameTicks, frameTicks)),
                Width: treatment!.Width, Height: treatment.Height, FrameCount: written,
                HasSound: writer.HasAudio && wroteSound);
        }
        finally
        {
            writer?.Dispose();
            treatment?.Dispose();
        }
    }

    static void WriteSound(Mp4Writer writer, SoundItem sound, ref bool written)
    {
        // 9600 bytes last 0.1 s, which is 1,000,000 ticks.
        var duration = sound.Pcm.Length * TimeSpan.TicksPerSecond / 96000;
        writer.WriteAudio(sound.Pcm, sound.Ticks, duration);
        written = true;
    }

    /// <summary>
    /// The bit rate the clip is written at, sized from its picture and frame rate.
    /// </summary>
    internal static int BitRate(int width, int height, int fps) =>
        // between 1 and 8 megabits a second, depending on the picture and its frame rate
        (int)Math.Clamp((long)width * height * fps / 10, 1_000_000, 8_000_000);
}
