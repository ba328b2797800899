using System.Text.Json;
using GalnoRel.Core.Support;
using GalnoRel.Delivery;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class SupportTests
{
    private static SupportReport Report() => new()
    {
        Kind = SupportReportKind.Bug,
        Message = "The printer stops after one strip.",
        ReplyTo = "owner@example.com",
        Diagnostics = [new SupportFact("Version", "1.0")],
    };

    /// <summary>Sends what is addressed to the service's HTTPS address to the stand-in instead.</summary>
    private sealed class ToStandIn(string baseUrl) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(baseUrl + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task A_report_goes_to_the_support_service_and_its_daily_limit_is_worded()
    {
        int status = 200;
        using var service = new StandInServer(_ => new StandInReply(status, "{}"));
        var settings = new SupportSettings { ServiceUrl = "https://support.test/support" };
        var shared = SupportService.Http;
        SupportService.Http = new HttpClient(new ToStandIn(service.BaseUrl));
        try
        {
            var sent = await SupportSender.SendAsync(Report(), settings);
            status = 429;
            var limited = await SupportSender.SendAsync(Report(), settings);

            Assert.True(sent.Sent);
            Assert.Equal("/support", service.Requests[0].PathAndQuery);
            using var json = JsonDocument.Parse(service.Requests[0].Body);
            Assert.Equal("The printer stops after one strip.", json.RootElement.GetProperty("message").GetString());
            Assert.Equal("owner@example.com", json.RootElement.GetProperty("replyTo").GetString());
            Assert.Equal("Version", json.RootElement.GetProperty("diagnostics")[1].GetProperty("name").GetString());
            Assert.False(limited.Sent);
            Assert.Contains("10 reports", limited.Problem);
        }
        finally
        {
            SupportService.Http = shared;
        }
    }

    [Fact]
    public async Task A_report_goes_by_smtp_when_a_mailbox_is_set_and_nowhere_when_nothing_is()
    {
        using var smtp = new SmtpListener();
        var mailbox = new SupportSettings
        {
            SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, UseSsl = false, FromAddress = "booth@example.com",
            Username = "booth", Password = "app-password", ToAddress = "support@example.com",
        };

        var sent = await SupportSender.SendAsync(Report(), mailbox);
        var nowhere = await SupportSender.SendAsync(Report(), new SupportSettings { ServiceUrl = "" });

        Assert.True(sent.Sent);
        string mail = SmtpListener.Unfold(smtp.Messages.Single());
        Assert.Contains("Reply-To: owner@example.com", mail);
        Assert.Contains("The printer stops after one strip.", mail);
        Assert.False(nowhere.Sent);
    }
}
