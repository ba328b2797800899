using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalnoRel.Tests.Delivery;

/// <summary>
/// A small SMTP listener on 127.0.0.1 for the tests: answers the commands a mail client sends
/// (no TLS, no login offered) and keeps the text of each message it is given.
/// </summary>
public sealed class SmtpListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public List<string> Messages { get; } = new();
    public int Port { get; }

    public SmtpListener()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 127.0.0.1 ready");
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                switch (line.Split(' ')[0].ToUpperInvariant())
                {
                    case "EHLO":
                        await writer.WriteLineAsync("250 127.0.0.1");
                        break;
                    case "DATA":
                        await writer.WriteLineAsync("354 end with a dot");
                        var text = new StringBuilder();
                        while ((line = await reader.ReadLineAsync()) is not null && line != ".")
                            text.Append(line).Append("\r\n");
                        lock (Messages) Messages.Add(text.ToString());
                        await writer.WriteLineAsync("250 queued");
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 bye");
                        return;
                    default:
                        await writer.WriteLineAsync("250 ok");
                        break;
                }
            }
        }
    }

    /// <summary>A message's text with quoted-printable soft breaks and "=3D" undone, for plain searching.</summary>
    public static string Unfold(string message) => message.Replace("=\r\n", "").Replace("=3D", "=");

    public void Dispose() => _listener.Stop();
}
