using System.IO;
using System.Net.Http;

namespace GalnoRel.App;

/// <summary>
/// Whether the internet answers: asked again every half minute in the background, and once
/// on demand for a screen that must decide now. <see cref="Changed"/> carries true when it
/// goes down and false when it comes back.
/// </summary>
public sealed class InternetMonitor : IDisposable
{
    /// <summary>Windows' own connectivity check: a tiny page that answers wherever the line is up.</summary>
    public const string DefaultProbe = "http://www.msftconnecttest.com/connecttest.txt";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WatchTimeout = TimeSpan.FromSeconds(5);

    private readonly Uri _probe;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Timer _timer;
    private int _down = -1;

    public InternetMonitor() : this(new Uri(DefaultProbe), TimeSpan.Zero, Interval)
    {
    }

    internal InternetMonitor(Uri probe, TimeSpan firstCheck, TimeSpan interval)
    {
        _probe = probe;
        _timer = new Timer(_ => AnswersNow(WatchTimeout), null, firstCheck, interval);
    }

    /// <summary>Raised off the UI thread when the line changes: true = down.</summary>
    public event EventHandler<bool>? Changed;

    /// <summary>What the last check found; false until a check has failed.</summary>
    public bool IsDown => Volatile.Read(ref _down) == 1;

    /// <summary>Whether any check has finished yet.</summary>
    public bool HasAnswered => Volatile.Read(ref _down) != -1;

    /// <summary>Asks the line once, waiting at most <paramref name="timeout"/>; records and reports the answer.</summary>
    public bool AnswersNow(TimeSpan timeout)
    {
        bool answers;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var response = _http.Send(new HttpRequestMessage(HttpMethod.Get, _probe), cts.Token);
            answers = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            answers = false;
        }
        int now = answers ? 0 : 1;
        if (Interlocked.Exchange(ref _down, now) != now)
            Changed?.Invoke(this, !answers);
        return answers;
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
