using GalnoRel.Payment;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Payment;

/// <summary>Stripe QR checkout against a stand-in for Stripe on 127.0.0.1.</summary>
public sealed class StripeQrPaymentProviderTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This is a completed checkout whose payment intent awaits manual capture: the money is held
    /// but not yet taken.
    /// </summary>
    private const string Held = """{"status":"complete","payment_intent":{"id":"pi_1","status":"requires_capture"}}""";

    /// <summary>Sends the provider's Stripe requests to the stand-in instead.</summary>
    private sealed class ToStandIn(string baseUrl) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(baseUrl + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    private static StripeQrPaymentProvider Checkout(StandInServer stripe, TimeSpan poll) =>
        new(new Dictionary<string, string> { [StripeQrPaymentProvider.SecretKeyKey] = "rk_test_booth" }, new ToStandIn(stripe.BaseUrl))
        {
            PollInterval = poll,
        };

    private static StandInReply Json(string body) => new(200, body);

    /// <summary>
    /// The server records requests on its own threads, so the list is read under its lock.
    /// Assert.Single fails unless exactly one request matches, and the path is a prefix so query
    /// strings are ignored.
    /// </summary>
    private static StandInRequest Only(StandInServer stripe, string method, string path)
    {
        lock (stripe.Requests)
        {
            return Assert.Single(stripe.Requests, r => r.Method == method && r.PathAndQuery.StartsWith(path, StringComparison.Ordinal));
        }
    }

    [Fact]
    public async Task A_paid_checkout_is_approved_and_captured()
    {
        var looks = 0;
        using var stripe = new StandInServer(r => (r.Method, r.PathAndQuery) switch
        {
            ("POST", "/v1/checkout/sessions") => Json("""{"id":"cs_1","url":"https://checkout.example/cs_1"}"""),
            ("GET", var path) when path.StartsWith("/v1/checkout/sessions/cs_1?") =>
                Interlocked.Increment(ref looks) == 1 ? Json("""{"status":"open","payment_intent":null}""") : Json(Held),
            ("POST", "/v1/payment_intents/pi_1/capture") => Json("""{"id":"pi_1","status":"succeeded"}"""),
            _ => new StandInReply(404, "{}"),
        });
        using var checkout = Checkout(stripe, TimeSpan.FromMilliseconds(20));
        string? link = null;
        checkout.PaymentLinkReady += url => link = url;
        var approved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        checkout.SessionApproved += (_, _) => approved.TrySetResult();

        await checkout.BeginSessionAsync(5m);
        await approved.Task.WaitAsync(Patience);

        Assert.True(await checkout.ConfirmVendAsync());
        Assert.Equal("https://checkout.example/cs_1", link);
        var create = Only(stripe, "POST", "/v1/checkout/sessions");
        Assert.Equal("Bearer rk_test_booth", create.Headers["Authorization"]);
        // The form keys use brackets, which show up URL-encoded as %5D. A price of 5m becomes 500
        // in the currency's minor unit.
        Assert.Contains("unit_amount%5D=500", create.Text);
        Assert.Contains("capture_method%5D=manual", create.Text);
        // The idempotency key comes from the intent id, so a repeated capture of pi_1 carries the
        // same key.
        Assert.Equal("capture-pi_1", Only(stripe, "POST", "/v1/payment_intents/pi_1/capture").Headers["Idempotency-Key"]);
    }

    [Fact]
    public async Task A_zero_decimal_currency_is_charged_in_whole_units()
    {
        using var stripe = new StandInServer(_ => Json("""{"id":"cs_4","url":"https://checkout.example/cs_4"}"""));
        using var checkout = new StripeQrPaymentProvider(new Dictionary<string, string>
        {
            [StripeQrPaymentProvider.SecretKeyKey] = "rk_test_booth",
            [StripeQrPaymentProvider.CurrencyKey] = "JPY",
        }, new ToStandIn(stripe.BaseUrl)) { PollInterval = TimeSpan.FromMinutes(5) };

        await checkout.BeginSessionAsync(500m);

        var create = Only(stripe, "POST", "/v1/checkout/sessions");
        // JPY has no minor unit, so 500m is sent as 500 and not 50000. The trailing & stops a
        // longer number from also matching.
        Assert.Contains("unit_amount%5D=500&", create.Text);
        Assert.Contains("currency%5D=jpy", create.Text);
    }

    [Fact]
    public async Task A_checkout_that_expires_unpaid_is_declined()
    {
        using var stripe = new StandInServer(r => r.Method == "POST"
            ? Json("""{"id":"cs_2","url":"https://checkout.example/cs_2"}""")
            : Json("""{"status":"expired","payment_intent":null}"""));
        using var checkout = Checkout(stripe, TimeSpan.FromMilliseconds(20));
        var declined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        checkout.SessionDeclined += (_, _) => declined.TrySetResult();

        await checkout.BeginSessionAsync(5m);
        await declined.Task.WaitAsync(Patience);

        Assert.False(await checkout.ConfirmVendAsync());
    }

    [Fact]
    public async Task Closing_a_checkout_expires_it_and_releases_a_hold_that_slipped_in()
    {
        using var stripe = new StandInServer(r => (r.Method, r.PathAndQuery) switch
        {
            ("POST", "/v1/checkout/sessions") => Json("""{"id":"cs_3","url":"https://checkout.example/cs_3"}"""),
            ("POST", "/v1/payment_intents/pi_1/cancel") => Json("""{"id":"pi_1","status":"canceled"}"""),
            ("POST", _) => Json("{}"),
            _ => Json(Held),
        });
        using var checkout = Checkout(stripe, TimeSpan.FromMinutes(5));
        var links = new List<string>();
        checkout.PaymentLinkReady += links.Add;
        string? notice = null;
        checkout.Notice += n => notice = n;

        await checkout.BeginSessionAsync(5m);
        await checkout.CloseSessionAsync();

        Only(stripe, "POST", "/v1/checkout/sessions/cs_3/expire");
        Assert.Equal("cancel-pi_1", Only(stripe, "POST", "/v1/payment_intents/pi_1/cancel").Headers["Idempotency-Key"]);
        // The second, empty link tells listeners to clear the QR code shown for the closed
        // checkout.
        Assert.Equal(["https://checkout.example/cs_3", ""], links);
        Assert.Contains("not charged", notice);
        Assert.False(await checkout.ConfirmVendAsync());
    }

    [Fact]
    public void A_full_live_secret_key_is_refused_before_anything_is_sent()
    {
        using var stripe = new StandInServer(_ => Json("{}"));

        var refused = Assert.Throws<InvalidOperationException>(() => new StripeQrPaymentProvider(
            new Dictionary<string, string> { [StripeQrPaymentProvider.SecretKeyKey] = "sk_live_abc" }, new ToStandIn(stripe.BaseUrl)));

        Assert.Contains("full secret key", refused.Message);
        // A restricted live key raises no key problem but is still not a test key.
        Assert.Null(StripeQrPaymentProvider.KeyProblem("rk_live_abc"));
        Assert.False(StripeQrPaymentProvider.IsTestKey("rk_live_abc"));
        Assert.Empty(stripe.Requests);
    }

    [Fact]
    public async Task A_key_stripe_refuses_makes_checkout_not_ready_and_the_answer_is_kept()
    {
        using var stripe = new StandInServer(_ => new StandInReply(401, """{"error":{"message":"Invalid API Key provided"}}"""));
        using var checkout = Checkout(stripe, TimeSpan.FromSeconds(2));

        var first = await checkout.CheckReadinessAsync();
        var second = await checkout.CheckReadinessAsync();

        Assert.False(first.IsReady);
        Assert.Contains("Invalid API Key provided", first.Message);
        // The second check returns the cached answer; the single recorded request proves Stripe
        // was asked only once.
        Assert.Equal(first, second);
        Assert.Single(stripe.Requests);
    }
}
