using System.Collections.Concurrent;
using GalnoRel.Payment;

namespace GalnoRel.Tests.Payment;

/// <summary>
/// The MDB bridge's end of the serial line, for tests: takes each command the provider writes
/// through its Wire hook, keeps it, and answers with the bridge's lines, in order, on a thread
/// of its own as the port would. <see cref="Reply"/> answers a command before the plain rules
/// of a card sale do.
/// </summary>
internal sealed class BridgeAnswers : IDisposable
{
    private readonly BlockingCollection<string> _lines = new();
    private readonly List<string> _sent = new();

    public BridgeAnswers(QibixxPaymentProvider provider)
    {
        provider.Wire = command =>
        {
            lock (_sent) { _sent.Add(command); }
            foreach (var line in Reply?.Invoke(command) ?? Plain(command))
            {
                _lines.Add(line);
            }
        };
        new Thread(() =>
        {
            foreach (var line in _lines.GetConsumingEnumerable())
            {
                provider.Feed(line);
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The test's own answer to a command; null leaves it to the plain rules.</summary>
    public Func<string, string[]?>? Reply { get; set; }

    /// <summary>A line the device sends on its own, such as a card tap.</summary>
    public void Say(string line) => _lines.Add(line);

    public string[] Sent
    {
        get { lock (_sent) { return _sent.ToArray(); } }
    }

    /// <summary>Waits until the provider has written <paramref name="command"/>
    /// <paramref name="times"/> times.</summary>
    public bool WaitFor(string command, int times = 1)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (Sent.Count(c => c == command) < times)
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    private static string[] Plain(string command) => command switch
    {
        "D,2" or "D,READER,1" or "D,END,1" or "D,END,-1" => ["d,STATUS,IDLE"],
        "D,0" => ["d,STATUS,OFF"],
        _ when command.StartsWith("D,REQ,", StringComparison.Ordinal) && command != "D,REQ,-1"
            => ["d,STATUS,VEND", "d,STATUS,RESULT,1," + command.Split(',')[2]],
        _ when command.StartsWith("R,", StringComparison.Ordinal) => ["p,ACK"],
        _ => [],
    };

    public void Dispose() => _lines.CompleteAdding();
}
