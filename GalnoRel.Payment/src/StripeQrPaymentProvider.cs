using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Payment;

/// <summary>
/// Guests pay on their own phone: the booth shows a QR code and a link and waits.
/// </summary>
/// <remarks>
/// POST /v1/checkout/sessions creates a payment session whose PaymentIntent is only held
/// (payment_intent_data[capture_method]=manual). The session is polled with its PaymentIntent expanded
/// until the intent is at "requires_capture" or the session has expired.
/// After a vend: POST /v1/payment_intents/{pi}/capture.
/// Without a vend: POST /v1/checkout/sessions/{id}/expire while nothing is held yet, and
/// POST /v1/payment_intents/{pi}/cancel once something is.
/// Capture and cancel carry an idempotency key derived from the intent, so a retry is the same attempt.
/// </remarks>
public sealed class StripeQrPaymentProvider : IPaymentProvider, IPaymentProgress, IDisposable
{
    /// <summary>The setting that holds the Stripe restricted key.</summary>
    public const string SecretKeyKey = "SecretKey";

    /// <summary>A three-letter ISO currency code. Lower-cased for Stripe, which wants "usd".</summary>
    public const string CurrencyKey = "Currency";

    /// <summary>What the phone's Stripe page shows as the thing being paid for – the item's own name. Leave blank for the default.</summary>
    public const string ItemNameKey = "ItemName";

    /// <summary>The page the guest is taken to once Stripe has their card. Leave blank for the default.</summary>
    public const string AfterPayingUrlKey = "AfterPayingUrl";

    /// <summary>The product name Stripe shows the guest.</summary>
    public const string DefaultItemName = "Photo booth session";

    /// <summary>An https address, because Stripe will not start a checkout without one.</summary>
    public const string DefaultAfterPayingUrl = "https://www.booth-operator.example/";

    public const int MinimumWaitSeconds = 120;

    /// <summary>
    /// Just over half an hour, because Stripe rejects an expires_at less than 30 minutes away; the
    /// extra minute covers the time the request takes.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(31);
    /// <summary>
    /// A readiness answer, good or bad, is reused for a minute so repeated checks do not each call
    /// Stripe.
    /// </summary>
    private static readonly TimeSpan ReadinessCache = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly string _currency;
    private readonly string _itemName;
    private readonly string _afterPayingUrl;
    private readonly object _gate = new();

    // Bumped by BeginSessionAsync and CloseSessionAsync. A poll from a session that has
    // since been replaced must not be able to raise SessionApproved or SessionDeclined
    // on this provider, which is the same instance the booth is using now.
    private long _generation;
    private CancellationTokenSource? _poll;
    private string? _sessionId;
    private string? _intentId;          // held, awaiting Vend or awaiting Cancel
    private (DateTime At, DeviceReadiness Result)? _lastReadiness;
    private bool _disposed;

    /// <summary>Raised once the Checkout Session has been paid and its PaymentIntent is held.</summary>
    public event EventHandler? SessionApproved;

    /// <summary>Raised once the Checkout Session has expired without having been paid.</summary>
    public event EventHandler? SessionDeclined;

    /// <summary>Never raised: the guest pays on their own phone and the booth never sees a card.</summary>
    public event EventHandler? CardPresented { add { } remove { } }

    /// <summary>Raised with something worth printing to the log, in words for the Studio operator.</summary>
    public event Action<string>? Notice;

    /// <summary>Raised with the session's address, which the host turns into a QR picture; empty once it is withdrawn.</summary>
    public event Action<string>? PaymentLinkReady;

    /// <summary>Raised with a protocol-level detail for the log file – session ids and status changes.</summary>
    public event Action<string>? Trace;

    /// <summary>Null: this provider sets no limit of its own.</summary>
    public TimeSpan? MaximumSaleHold => null;

    /// <summary>
    /// Reads this provider's settings and checks them.
    /// </summary>
    /// <remarks>
    /// Fix it on Studio &gt; Payment. The check makes no calls to Stripe.
    /// </remarks>
    public StripeQrPaymentProvider(IReadOnlyDictionary<string, string> settings)
        : this(settings, handler: null)
    {
    }

    /// <summary>Builds the provider with a substitute HTTP message handler, which lets tests drive the provider without a live Stripe account.</summary>
    internal StripeQrPaymentProvider(IReadOnlyDictionary<string, string> settings, HttpMessageHandler? handler)
    {
        // The key is checked before any HTTP client exists, so a bad key throws without a call to
        // Stripe.
        string key = Setting(settings, SecretKeyKey, "");
        string? problem = KeyProblem(key);
        if (problem is not null)
            throw new InvalidOperationException($"Stripe QR payments are not set up: {problem} Fix it on Studio > Payment.");

        // Lower-cased before the check, so "USD" is accepted as "usd"; a blank setting becomes
        // "usd".
        _currency = Setting(settings, CurrencyKey, "usd").ToLowerInvariant();
        if (_currency.Length != 3 || !_currency.All(char.IsAsciiLetter))
            throw new InvalidOperationException($"Stripe QR payments: '{_currency}' is not a currency code. Use three letters, like usd.");

        _itemName = Setting(settings, ItemNameKey, DefaultItemName);
        _afterPayingUrl = Setting(settings, AfterPayingUrlKey, DefaultAfterPayingUrl);
        if (!Uri.TryCreate(_afterPayingUrl, UriKind.Absolute, out var page) ||
            page.Scheme is not ("https" or "http"))
        {
            throw new InvalidOperationException(
                $"Stripe QR payments: '{_afterPayingUrl}' is not a web address. " +
                "Use a full one, like https://example.com/thanks, or leave \"After paying, open\" empty.");
        }

        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The trailing slash matters: relative paths such as "checkout/sessions" are appended
        // after "v1/" instead of replacing "v1".
        _http.BaseAddress = new Uri("https://api.stripe.com/v1/");
        // A timeout surfaces as an OperationCanceledException even when the caller's token was not
        // cancelled.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
    }

    /// <summary>How often a session is asked how it is doing.</summary>
    /// <remarks>
    /// Two seconds. Settable so tests do not sit in a delay.
    /// </remarks>
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    // ------------------------------------------------------------------
    // Setup checks – these are what the Studio's Check buttons call.
    // ------------------------------------------------------------------

    /// <summary>Why this is not a restricted key, or null when it is one.</summary>
    /// <remarks>
    /// rk_ and not sk_: the booth only needs Checkout Sessions and PaymentIntents, and that minimum
    /// is spelled out in the message.
    /// </remarks>
    public static string? KeyProblem(string? key)
    {
        // sk_ and pk_ are checked before the rk_ prefixes so those two get their own, more useful
        // messages.
        key = key?.Trim() ?? "";
        if (key.Length == 0) return "there is no Stripe key.";
        if (key.StartsWith("sk_", StringComparison.Ordinal))
            return "that is a full secret key. Make a restricted key instead (Stripe Dashboard > Developers > API keys > Create " +
                   "restricted key) with Checkout Sessions: Write and PaymentIntents: Write.";
        if (key.StartsWith("pk_", StringComparison.Ordinal))
            return "that is a publishable key. The booth needs a restricted key (rk_live_ or rk_test_).";
        if (!key.StartsWith("rk_live_", StringComparison.Ordinal) && !key.StartsWith("rk_test_", StringComparison.Ordinal))
            return "that does not look like a Stripe restricted key. It starts with rk_live_ or rk_test_.";
        return null;
    }

    /// <summary>True for a test-mode key, which charges no real card.</summary>
    public static bool IsTestKey(string? key) => key?.Trim().StartsWith("rk_test_", StringComparison.Ordinal) == true;

    /// <summary>
    /// <paramref name="amount"/> in hundredths, the smallest unit of a two-decimal currency, rounded with halves away from zero.
    /// </summary>
    internal static long ToMinorUnits(decimal amount) => (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Currencies that Stripe takes in whole units, with no minor unit.</summary>
    private static readonly HashSet<string> ZeroDecimalCurrencies = new(StringComparer.Ordinal)
    {
        "bif", "clp", "djf", "gnf", "jpy", "kmf", "krw", "mga", "pyg", "rwf", "ugx", "vnd", "vuv", "xaf", "xof", "xpf",
    };

    /// <summary><paramref name="amount"/> in the unit Stripe expects for this provider's currency.</summary>
    private long StripeAmount(decimal amount) =>
        ZeroDecimalCurrencies.Contains(_currency)
            ? (long)Math.Round(amount, MidpointRounding.AwayFromZero)
            : ToMinorUnits(amount);

    // ------------------------------------------------------------------
    // IPaymentProvider
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public async Task BeginSessionAsync(decimal amount, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        long cents = StripeAmount(amount);
        // Amounts that round to zero or below are refused before anything is sent to Stripe.
        if (cents <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "A Stripe payment needs a price above zero.");

        long generation;
        CancellationTokenSource poll;
        lock (_gate)
        {
            // The bump and the cancel happen before the create request, so from here on the
            // previous session's poll cannot raise events.
            generation = ++_generation;
            _poll?.Cancel();
            _poll = null;
        }

        var form = new Dictionary<string, string>
        {
            ["mode"] = "payment",
            ["line_items[0][quantity]"] = "1",
            ["line_items[0][price_data][currency]"] = _currency,
            ["line_items[0][price_data][unit_amount]"] = cents.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["line_items[0][price_data][product_data][name]"] = _itemName,

            // Hold the card, do not take it. The booth vends first and captures after, and a failed
            // vend releases the hold.
            ["payment_intent_data[capture_method]"] = "manual",

            // Keeps Stripe's Managed Payments off for this session.
            ["managed_payments[enabled]"] = "false",

            // Stripe refuses to start a checkout without this.
            ["success_url"] = _afterPayingUrl,

            ["expires_at"] = (DateTimeOffset.UtcNow + SessionLifetime).ToUnixTimeSeconds()
                                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["metadata[source]"] = "GalnoRel",
            ["metadata[machine]"] = Environment.MachineName,
        };

        // A fresh key per call, so two sales at the same price always make two sessions.
        var session = await SendAsync(HttpMethod.Post, "checkout/sessions", form, Guid.NewGuid().ToString("N"), ct);

        // A 200 without an id or url throws here, before any provider state changes.
        string sessionId = session.GetProperty("id").GetString()!;
        string page = session.GetProperty("url").GetString()!;

        lock (_gate)
        {
            if (generation != _generation)
            {
                // Someone cancelled while the create was in the air. The booth is no longer
                // waiting on this session, and nothing must try to take the money from it.
                _ = ExpireQuietlyAsync(sessionId);
                return;
            }
            _sessionId = sessionId;
            // A hold left over from an earlier session must never be captured for this one.
            _intentId = null;
            _poll = poll = new CancellationTokenSource();
        }

        Trace?.Invoke($"Checkout Session {sessionId} for {cents} {_currency}");
        PaymentLinkReady?.Invoke(page);
        // The poll starts only after the link has been raised, and only with the token created
        // under the lock.
        _ = Task.Run(() => PollAsync(generation, sessionId, poll.Token));
    }

    private async Task PollAsync(long generation, string sessionId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first look at the session is one interval after
                // the link appears.
                await Task.Delay(PollInterval, ct);
                var session = await GetSessionAsync(sessionId, ct);

                // A quick check without the lock; it is repeated under the lock because a close
                // can land in between.
                if (Volatile.Read(ref _generation) != generation) break;

                if (HeldIntent(session) is { } intent)
                {
                    lock (_gate)
                    {
                        if (generation != _generation) break;
                        // The intent is stored before SessionApproved is raised, so a handler that
                        // calls ConfirmVendAsync finds it.
                        _intentId = intent;
                    }
                    Trace?.Invoke($"Checkout Session {sessionId} paid, PaymentIntent {intent} held");
                    var handler = SessionApproved;
                    // The poll ends after the first outcome, whether or not anyone is listening.
                    if (handler is null) break;
                    handler(this, EventArgs.Empty);
                    break;
                }

                // Checked after the held intent, so a session that already has a held intent
                // counts as approved.
                if (session.GetProperty("status").GetString() == "expired")
                {
                    Trace?.Invoke($"Checkout Session {sessionId} expired unpaid");
                    var handler = SessionDeclined;
                    if (handler is null) break;
                    handler(this, EventArgs.Empty);
                    break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including a request timeout, is logged and the loop tries
                // again after the next interval.
                var handler = Trace;
                if (handler is not null) handler($"Polling {sessionId} failed: {ex.Message}");
            }
        }
    }

    /// <inheritdoc />
    public async Task<bool> ConfirmVendAsync(CancellationToken ct = default)
    {
        string? intent;
        lock (_gate) { intent = _intentId; }
        // No held intent means nothing to capture, and Stripe is not called.
        if (intent is null) return false;

        // The key depends only on the intent, so capturing the same intent again is the same
        // request to Stripe.
        var (status, body) = await SendRawAsync(HttpMethod.Post, $"payment_intents/{intent}/capture",
            new Dictionary<string, string>(), $"capture-{intent}", ct);

        // Without a 200 the intent itself is asked how it stands.
        string? result = status == HttpStatusCode.OK ? Str(body, "status") : await IntentStatusAsync(intent, ct);
        Trace?.Invoke($"Capture {intent}: {(int)status} -> {result}");

        switch (result)
        {
            // Also covers an intent that an earlier attempt had already captured.
            case "succeeded":
                ClearIntent(intent);
                return true;

            case "canceled":
                ClearIntent(intent);
                Notice?.Invoke($"Stripe had already released the hold on {intent}, so the guest was not charged.");
                return false;
        }

        // Any other status leaves the intent stored, so a later CloseSessionAsync can still
        // release the hold.
        throw new InvalidOperationException($"Stripe did not capture {intent}: it is '{result}'. {StripeError(body)}");
    }

    /// <inheritdoc />
    /// <remarks>
    /// Without a PaymentIntent on the session, expiring the session ends it. With one, the intent's
    /// cancel releases the hold.
    /// </remarks>
    public async Task CloseSessionAsync(CancellationToken ct = default)
    {
        string? sessionId;
        string? intent;
        lock (_gate)
        {
            _generation++;             // shuts the door on a poll still in the air
            _poll?.Cancel();
            _poll = null;

            sessionId = _sessionId;
            intent = _intentId;
            // The intent is kept until Stripe confirms it is settled; ClearIntent drops it.
            _sessionId = null;
        }

        // Pull the QR away now rather than leaving a picture of a page the booth has forgotten about. Harmless when never shown.
        if (sessionId is not null) PaymentLinkReady?.Invoke("");

        // No hold yet: expiring the session ends it. If a guest paid in the instant between the
        // booth deciding this and the expire landing, there is a hold after all, and it is searched for.
        if (sessionId is not null && intent is null)
        {
            // The expire's own answer is ignored; the session is read again afterwards to decide
            // what to do.
            await SendRawAsync(HttpMethod.Post, $"checkout/sessions/{sessionId}/expire",
                new Dictionary<string, string>(), null, ct);

            // Reading the session throws on anything but a 200, so the hold check never runs on an
            // unread session.
            intent = HeldIntent(await GetSessionAsync(sessionId, ct));
            if (intent is not null)
                Notice?.Invoke("A guest paid on their phone after the booth had stopped waiting. " +
                               "The hold on their card was released, so they were not charged.");
        }

        if (intent is null) return;

        // Keyed on the intent alone, so a repeated cancel is the same request to Stripe.
        var (status, body) = await SendRawAsync(HttpMethod.Post, $"payment_intents/{intent}/cancel",
            new Dictionary<string, string>(), $"cancel-{intent}", ct);

        string? result = status == HttpStatusCode.OK ? Str(body, "status") : await IntentStatusAsync(intent, ct);
        Trace?.Invoke($"Cancel {intent}: {(int)status} -> {result}");

        // A captured intent has no hold left to release, so it is treated as settled too; anything
        // else throws and keeps the intent for another try.
        if (result is "canceled" or "succeeded")
            ClearIntent(intent);
        else
            throw new InvalidOperationException($"Stripe did not release the hold on {intent}: it is '{result}'. " +
                                                "Stripe releases it by itself after about a week.");
    }

    /// <inheritdoc />
    public async Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Within a minute of the last check, the stored answer comes back without a request.
            if (_lastReadiness is { } cached && DateTime.UtcNow - cached.At < ReadinessCache)
                return cached.Result;
        }

        DeviceReadiness result;
        try
        {
            // Read-only: it charges nothing.
            var (status, body) = await SendRawAsync(HttpMethod.Get, "payment_intents?limit=1", null, null, ct);
            result = status == HttpStatusCode.OK
                ? DeviceReadiness.Ready
                : DeviceReadiness.NotReady($"Stripe answered {(int)status}: {StripeError(body)} Check the key.");
        }
        catch (OperationCanceledException)
        {
            // Every cancellation is rethrown, including one from the client's 20-second timeout,
            // and then no result is stored.
            throw;
        }
        catch (Exception ex)
        {
            result = DeviceReadiness.NotReady("Checkout could not reach Stripe (" + ex.Message + "). Check the internet and the key.");
        }

        lock (_gate) _lastReadiness = (DateTime.UtcNow, result);
        return result;
    }

    // ------------------------------------------------------------------
    // Stripe plumbing.
    // ------------------------------------------------------------------

    /// <summary>The id of the session's PaymentIntent while it is held (status "requires_capture"), or null.</summary>
    private static string? HeldIntent(JsonElement session)
    {
        // Without the expand, payment_intent is a plain id string or null; only an expanded object
        // counts here.
        if (!session.TryGetProperty("payment_intent", out var payment) || payment.ValueKind != JsonValueKind.Object)
            return null;

        return Str(payment, "status") == "requires_capture" ? Str(payment, "id") : null;
    }

    /// <summary>The Session, with its PaymentIntent expanded inline.</summary>
    private Task<JsonElement> GetSessionAsync(string sessionId, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, $"checkout/sessions/{sessionId}?expand[]=payment_intent", null, null, ct);

    private async Task<string?> IntentStatusAsync(string intent, CancellationToken ct) =>
        Str(await SendAsync(HttpMethod.Get, $"payment_intents/{intent}", null, null, ct), "status");

    private void ClearIntent(string intent)
    {
        lock (_gate)
        {
            // A different intent has replaced this one, and its state is left alone.
            if (_intentId != intent) return;
            _intentId = null;
            _sessionId = null;     // a cleared session must not be released again
        }
    }

    /// <summary>Expires a session nobody is waiting on any more; a failure only goes to the log.</summary>
    private async Task ExpireQuietlyAsync(string sessionId)
    {
        try
        {
            await SendRawAsync(HttpMethod.Post, $"checkout/sessions/{sessionId}/expire",
                new Dictionary<string, string>(), null, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Trace?.Invoke($"Expiring {sessionId} failed: {ex.Message}");
        }
    }

    /// <summary>Sends one request and demands a 200.</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, Dictionary<string, string>? form, string? idempotencyKey,
                                              CancellationToken ct)
    {
        var (status, body) = await SendRawAsync(method, path, form, idempotencyKey, ct);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"Stripe answered {(int)status}: {StripeError(body)}");
        return body;
    }

    /// <summary>
    /// Sends one request and hands back its status and body without demanding a 200 – for the calls where
    /// Stripe's answer is itself the news, such as a PaymentIntent that has already been captured.
    /// </summary>
    /// <remarks>
    /// Nothing is retried or backed off.
    /// </remarks>
    private async Task<(HttpStatusCode Status, JsonElement Body)> SendRawAsync(HttpMethod method, string path,
        Dictionary<string, string>? form, string? idempotencyKey, CancellationToken ct)
    {
        HttpRequestMessage? request = null;
        HttpResponseMessage? response = null;

        try
        {
            request = new HttpRequestMessage(method, path);
            if (form is not null) request.Content = new FormUrlEncodedContent(form);
            if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);

            response = await _http.SendAsync(request, ct);
            string raw = await response.Content.ReadAsStringAsync(ct);

            JsonElement parsed;
            // An empty or non-JSON body becomes an empty object, so callers find no fields instead
            // of catching a parse error. Clone gives an element that no longer depends on the
            // JsonDocument.
            try { parsed = JsonDocument.Parse(raw.Length == 0 ? "{}" : raw).RootElement.Clone(); }
            catch (JsonException) { parsed = JsonDocument.Parse("{}").RootElement.Clone(); }

            return (response.StatusCode, parsed);
        }
        finally
        {
            request?.Dispose();
            response?.Dispose();
        }
    }

    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static string StripeError(JsonElement body)
    {
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var err) &&
            Str(err, "message") is { } message)
            return message;
        return "No details from Stripe.";
    }

    /// <summary>
    /// A missing, empty or whitespace value gives the fallback; any other value is trimmed.
    /// </summary>
    private static string Setting(IReadOnlyDictionary<string, string>? settings, string key, string fallback) =>
        settings is not null && settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    /// <summary>
    /// Stops the session's poll and releases the HTTP client; safe to call more than once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        lock (_gate)
        {
            // Bumping the generation stops a poll that is mid-request from raising events after
            // Dispose.
            _generation++;
            _poll?.Cancel();
        }
        _http.Dispose();
    }
}
