/*
 * Tests ApnsClient.SendAsync against an in-process Kestrel server. StartAsync binds the server to
 * a free loopback port for HTTP/2 only, records each request it receives, and answers with the
 * given status and reason body. The first test checks the protocol, path, token and topic headers
 * and the body of what is sent. The theory checks how status and reason combinations map to
 * ApnsOutcome values.
 */
using System.Net;
using GalnoRel.Delivery.Apns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace GalnoRel.Tests.Delivery;

/// <summary>APNs speaks HTTP/2 only, so its stand-in is Kestrel on 127.0.0.1 taking cleartext HTTP/2.</summary>
public sealed class ApnsTests
{
    /// <summary>
    /// Holds what the server received: protocol, path, authorization header, apns-topic header and
    /// body.
    /// </summary>
    private sealed record Seen(string Protocol, string Path, string Authorization, string Topic, string Body);

    private static async Task<(WebApplication App, string Origin, List<Seen> Seen)> StartAsync(int status, string reason)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port, read back from app.Urls. Allowing only HTTP/2
        // on cleartext means the client must speak HTTP/2 from its first byte.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        var app = builder.Build();
        var seen = new List<Seen>();
        app.Run(async context =>
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // Requests are handled on pool threads, so the shared list is locked while it is
            // written.
            lock (seen)
                seen.Add(new Seen(context.Request.Protocol, context.Request.Path, context.Request.Headers.Authorization.ToString(),
                    context.Request.Headers["apns-topic"].ToString(), body));
            context.Response.StatusCode = status;
            // An empty reason sends a status with no body.
            if (reason.Length > 0) await context.Response.WriteAsync(reason);
        });
        await app.StartAsync();
        return (app, app.Urls.Single(), seen);
    }

    [Fact]
    public async Task Posts_the_payload_over_http2_with_the_provider_token_and_topic()
    {
        var (app, origin, seen) = await StartAsync(200, "");
        // Disposing the app at the end of the test stops the server.
        await using var _ = app;

        var outcome = await ApnsClient.SendAsync(origin, "jwt-token", "device123", "com.example.monitor", """{"aps":{"alert":"Paper low"}}""");

        Assert.Equal(ApnsOutcome.Sent, outcome);
        var request = seen.Single();
        Assert.Equal("HTTP/2", request.Protocol);
        // The device token goes into /3/device/<token>, and the provider token is sent as "bearer
        // <token>".
        Assert.Equal("/3/device/device123", request.Path);
        Assert.Equal("bearer jwt-token", request.Authorization);
        Assert.Equal("com.example.monitor", request.Topic);
        Assert.Equal("""{"aps":{"alert":"Paper low"}}""", request.Body);
    }

    /// <summary>
    /// 410 Unregistered and 400 BadDeviceToken both give BadToken, 403 InvalidProviderToken gives
    /// BadProviderToken, and 500 gives Failed.
    /// </summary>
    [Theory]
    [InlineData(410, """{"reason":"Unregistered"}""", ApnsOutcome.BadToken)]
    [InlineData(400, """{"reason":"BadDeviceToken"}""", ApnsOutcome.BadToken)]
    [InlineData(403, """{"reason":"InvalidProviderToken"}""", ApnsOutcome.BadProviderToken)]
    [InlineData(500, """{"reason":"InternalServerError"}""", ApnsOutcome.Failed)]
    public async Task Apples_refusals_map_to_what_the_caller_does_next(int status, string reason, ApnsOutcome expected)
    {
        var (app, origin, _) = await StartAsync(status, reason);
        await using var __ = app;

        var outcome = await ApnsClient.SendAsync(origin, "jwt-token", "device123", "com.example.monitor", "{}");

        Assert.Equal(expected, outcome);
        // Only a Failed outcome is checked for the reason being kept in the static LastError.
        if (expected == ApnsOutcome.Failed) Assert.Contains("InternalServerError", ApnsClient.LastError);
    }
}
