/*
 * Stands in for an outside HTTP service during tests. The constructor picks a free loopback port,
 * starts an HttpListener on it and leaves a background loop running. For each request the loop
 * reads the body, adds a StandInRequest to Requests and writes back whatever the handler returns.
 * Dispose stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalnoRel.Tests.Support;

/// <summary>A request the stand-in received: method, path with query, headers and body.</summary>
public sealed record StandInRequest(string Method, string PathAndQuery, WebHeaderCollection Headers, byte[] Body)
{
    public string Text => Encoding.UTF8.GetString(Body);
}

/// <summary>A reply the stand-in sends.</summary>
public sealed record StandInReply(int Status, string Body, string ContentType = "application/json")
{
    /// <summary>
    /// When set, these bytes are sent as they are instead of the UTF-8 encoding of Body.
    /// </summary>
    public byte[]? Bytes { get; init; }
}

/// <summary>
/// Test stand-in for an outside HTTP service: listens on 127.0.0.1 on a free port and answers
/// each request with what the test's handler returns. Requests are kept for the test to check.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<StandInRequest, StandInReply> _handler;
    public List<StandInRequest> Requests { get; } = new();
    public string BaseUrl { get; }

    public StandInServer(Func<StandInRequest, StandInReply> handler)
    {
        _handler = handler;
        int port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The loop is started without being awaited, so the constructor returns while requests are
        // served on another thread.
        _ = Task.Run(LoopAsync);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back and then released; another
        // process could take it before the listener binds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stopping the listener in Dispose makes this throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            var request = new StandInRequest(ctx.Request.HttpMethod, ctx.Request.RawUrl ?? "/",
                (WebHeaderCollection)ctx.Request.Headers, body.ToArray());
            // The loop thread adds while the test thread may read, so this is locked on the list
            // itself.
            lock (Requests) Requests.Add(request);
            StandInReply reply;
            try { reply = _handler(request); }
            catch (Exception ex) { reply = new StandInReply(500, ex.Message, "text/plain"); }
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Body);
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = bytes.Length;
            // Write failures are ignored so one bad exchange doesn't end the loop.
            try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); }
            catch { }
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
