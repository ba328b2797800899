using GalnoRel.Delivery.Ntfy;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class NtfyTests
{
    private const string Notes =
        """
        {"id":"o1","event":"open","topic":"booth_phone"}
        {"id":"m1","event":"message","topic":"booth_phone","message":"print 2"}
        {"id":"k1","event":"keepalive","topic":"booth_phone"}
        not json
        {"id":"m2","event":"message","topic":"booth_phone","message":"pause"}
        """;

    [Fact]
    public async Task Sends_a_note_to_a_full_server_address_and_words_a_refusal()
    {
        int status = 200;
        using var ntfy = new StandInServer(_ => new StandInReply(status, "{}"));
        var notifier = new NtfyNotifier(ntfy.BaseUrl + "/booth_alerts");

        var sent = await notifier.SendDetailedAsync("Paper – low", "12 prints left", urgent: true, tags: "warning",
            click: "https://photos.test/monitor");
        status = 429;
        var held = await notifier.SendDetailedAsync("Paper low", "again");

        var request = ntfy.Requests[0];
        Assert.True(sent.Ok);
        Assert.Equal("/booth_alerts", request.PathAndQuery);
        Assert.Equal("12 prints left", request.Text);
        Assert.Equal("Paper ? low", request.Headers["Title"]);
        Assert.Equal("high", request.Headers["Priority"]);
        Assert.Equal("view, Open monitor, https://photos.test/monitor", request.Headers["Actions"]);
        Assert.False(held.Ok);
        Assert.Contains("sending too often", held.Message);
    }

    [Fact]
    public async Task Poll_and_listen_read_the_message_notes_after_since()
    {
        using var ntfy = new StandInServer(_ => new StandInReply(200, Notes, "application/x-ndjson"));
        var heard = new List<(string Id, string Text)>();

        var polled = await NtfyNotifier.PollAsync(ntfy.BaseUrl, "booth_phone", "all");
        var (last, problem) = await NtfyNotifier.ListenAsync(ntfy.BaseUrl, "booth_phone", "m0", (id, text) =>
        {
            heard.Add((id, text));
            return false;
        });
        var (_, closed) = await NtfyNotifier.ListenAsync(ntfy.BaseUrl, "booth_phone", "m0", (_, _) => true);

        Assert.Equal([("m1", "print 2"), ("m2", "pause")], polled);
        Assert.Equal("/booth_phone/json?poll=1&since=all", ntfy.Requests[0].PathAndQuery);
        Assert.Equal([("m1", "print 2")], heard);
        Assert.Equal(("m1", null), (last, problem));
        Assert.Equal("the server closed the line", closed);
    }

    [Fact]
    public async Task A_download_over_its_cap_comes_back_null()
    {
        using var files = new StandInServer(_ => new StandInReply(200, "") { Bytes = new byte[500] });

        Assert.Equal(500, (await NtfyNotifier.DownloadAsync(files.BaseUrl + "/model.bin", 500))!.Length);
        Assert.Null(await NtfyNotifier.DownloadAsync(files.BaseUrl + "/model.bin", 499));
    }
}
