using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery.S3;

/// <summary>
/// Cloudflare R2 over S3-style requests, signed with <see cref="AwsV4Signer"/>.
/// </summary>
public sealed class R2Storage : ICloudStorage
{
	private const string Region = "auto";     // R2's signing region is always "auto"
	private const string Service = "s3";

	/// <summary>
	/// Computed once because most signed requests here (reads, checks, lifecycle get and delete)
	/// carry no body and share this hash.
	/// </summary>
	private static readonly string EmptyBodyHash = AwsV4Signer.Sha256Hex([]);
	private readonly string _scheme, _host, _bucket, _accessKeyId, _secretAccessKey;

	/// <summary>
	/// How far this machine's clock is from R2's, read from the Date of the latest answer; positive
	/// when the booth is ahead. R2 refuses requests signed too far from its own time. Null until R2
	/// has answered.
	/// </summary>
	public static TimeSpan? ClockSkew { get; private set; }

	internal const string RetentionRuleId = "galnorel-retention";
	// The deadline scales with the payload so that a large upload still has time;
	// the 100 s floor covers small requests.
	internal static TimeSpan TimeoutFor(long bytes) =>
		TimeSpan.FromSeconds(100 + bytes / (32 * 1024));

	private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, long bytes, CancellationToken ct)
	{
		// The linked token is what makes a genuine cancellation distinguishable from our own
		// deadline firing, so the deadline can be reported as a timeout.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// A payload of 0 bytes gets the 100 s floor; a 3,276,800-byte upload gets 100 + 100 = 200
		// s.
		timeout.CancelAfter(TimeoutFor(bytes));
		try
		{
			var response = await Http.SendAsync(request, timeout.Token);
			if (response.Headers.Date is { } theirs)
				ClockSkew = DateTimeOffset.UtcNow - theirs;
			return response;
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Raised only when our own deadline fired; a cancellation from the caller's token
			// passes through as cancellation.
			throw new TimeoutException(
				$"{request.Method} {request.RequestUri?.AbsolutePath} did not finish within {TimeoutFor(bytes).TotalSeconds:0} s.");
		}
	}

	public R2Storage(string accountId, string bucket, string accessKeyId, string secretAccessKey)
		: this(accountId, bucket, accessKeyId, secretAccessKey, origin: null)
	{
	}

	/// <summary>The same storage at <paramref name="origin"/> (scheme, host and port) instead of the account's R2 endpoint, so tests answer it from a stand-in.</summary>
	internal R2Storage(string accountId, string bucket, string accessKeyId, string secretAccessKey, Uri? origin)
	{
		if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(bucket) ||
			string.IsNullOrWhiteSpace(accessKeyId) || string.IsNullOrWhiteSpace(secretAccessKey))
			throw new ArgumentException("R2 needs an account id, a bucket, an access key id and a secret.");

		// Trimming matters because the trimmed values are what get signed; stray whitespace would
		// produce a signature that does not match the request.
		_scheme = origin?.Scheme ?? "https";
		_host = origin?.Authority ?? accountId.Trim() + ".r2.cloudflarestorage.com";
		_bucket = bucket.Trim();
		_accessKeyId = accessKeyId.Trim();
		_secretAccessKey = secretAccessKey.Trim();
	}

	/// <summary>Build from the shared settings; null when cloud isn't configured.</summary>
	public static R2Storage? FromSettings(CloudSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		// Null rather than an exception, so callers treat any other provider or missing connection
		// as "cloud off".
		return settings.HasConnection && settings.Provider.Equals("R2", StringComparison.OrdinalIgnoreCase)
			? new R2Storage(settings.AccountId, settings.Bucket, settings.AccessKeyId, settings.SecretAccessKey)
			: null;
	}

	// ----- ICloudStorage -----

	public async Task PutAsync(string key, byte[] content, string contentType, string? cacheControl = null, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		ArgumentNullException.ThrowIfNull(content);

		using var request = new HttpRequestMessage(HttpMethod.Put, $"{_scheme}://{_host}/{_bucket}/{key}");
		request.Content = new ByteArrayContent(content);
		if (ParseContentType(contentType) is { } parsed)
			request.Content.Headers.ContentType = parsed;
		if (!string.IsNullOrWhiteSpace(cacheControl))
			request.Headers.CacheControl = System.Net.Http.Headers.CacheControlHeaderValue.Parse(cacheControl);
		// The canonical URI must match the path in the request URL exactly, or the signature is
		// rejected; the key is used unescaped in both.
		Sign(request, "/" + _bucket + "/" + key, new Dictionary<string, string>(), content);

		using var response = await SendAsync(request, content.Length, ct);
		await EnsureOkAsync(response, "upload " + key, ct);
	}

	public async Task<byte[]?> GetAsync(string key, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);

		using var request = new HttpRequestMessage(HttpMethod.Get, $"{_scheme}://{_host}/{_bucket}/{key}");
		Sign(request, "/" + _bucket + "/" + key, new Dictionary<string, string>(), []);

		using var response = await SendAsync(request, 0, ct);
		// A missing object is an expected outcome and returns null; any other failure throws.
		if (response.StatusCode == HttpStatusCode.NotFound) return null;
		await EnsureOkAsync(response, "read " + key, ct);
		return await response.Content.ReadAsByteArrayAsync(ct);
	}

	/// <summary>
	/// Point the bucket's expiry rule at <paramref name="days"/>, leaving any other rules
	/// alone. The rule is scoped to the <c>s/</c> prefix only.
	/// </summary>
	public async Task SetRetentionDaysAsync(int days, CancellationToken ct = default)
	{
		// The empty value still has to be part of the signed query so that it matches
		// "?lifecycle=" in the URL.
		var query = new Dictionary<string, string> { ["lifecycle"] = "" };

		// The lifecycle API replaces the whole configuration, so we read first and rewrite
		// only our own rule — otherwise setting retention would delete any other rules.
		string? existing;
		using (var get = new HttpRequestMessage(HttpMethod.Get, $"{_scheme}://{_host}/{_bucket}?lifecycle="))
		{
			Sign(get, "/" + _bucket, query, []);
			// Stays null on 404, which MergeRetentionRule treats as starting a fresh
			// configuration.
			existing = null; // no configuration yet
			using var getResponse = await SendAsync(get, 0, ct);
			if (getResponse.StatusCode != HttpStatusCode.NotFound)
			{
				await EnsureOkAsync(getResponse, "read retention rules", ct);
				existing = await getResponse.Content.ReadAsStringAsync(ct);
			}
		}

		// A days value of zero or less removes our rule; if no other rules remain, the result is
		// null.
		var merged = MergeRetentionRule(existing, days);

		// No rules at all now: clearing retention means deleting the configuration outright.
		if (merged is null)
		{
			using var delete = new HttpRequestMessage(HttpMethod.Delete, $"{_scheme}://{_host}/{_bucket}?lifecycle=");
			Sign(delete, "/" + _bucket, query, []);
			using var deleteResponse = await SendAsync(delete, 0, ct);
			// Already gone counts as success — clearing twice must not raise.
			if (deleteResponse.StatusCode is not (HttpStatusCode.NoContent or HttpStatusCode.NotFound))
				await EnsureOkAsync(deleteResponse, "clear retention rule", ct);
			return;
		}

		var body = Encoding.UTF8.GetBytes(merged);

		using var request = new HttpRequestMessage(HttpMethod.Put, $"{_scheme}://{_host}/{_bucket}?lifecycle=");
		request.Content = new ByteArrayContent(body);
		request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
		// Content-MD5 is sent with the lifecycle PUT, and it is computed over the same bytes that
		// are signed and sent.
		request.Content.Headers.Add("Content-MD5", Convert.ToBase64String(MD5.HashData(body)));
		Sign(request, "/" + _bucket, query, body);

		// Passing 0 keeps the 100 s floor; the lifecycle body is small.
		using var response = await SendAsync(request, 0, ct);
		await EnsureOkAsync(response, "set retention rule", ct);
	}

	/// <summary>
	/// Returns the lifecycle XML with our rule set to <paramref name="days"/>, or null when the
	/// result would have no rules left (callers delete the configuration instead).
	/// </summary>
	internal static string? MergeRetentionRule(string? existingXml, int days)
	{
		// Unreadable or absent XML starts a fresh configuration.
		XDocument doc;
		try
		{
			// XmlException is the only error caught, so malformed XML is replaced outright; any
			// rules it held are then dropped on the next PUT.
			doc = string.IsNullOrWhiteSpace(existingXml)
				? new XDocument(new XElement("LifecycleConfiguration"))
				: XDocument.Parse(existingXml);
		}
		catch (System.Xml.XmlException)
		{
			doc = new XDocument(new XElement("LifecycleConfiguration"));
		}

		var root = doc.Root!;
		// Echo the document's own namespace back rather than assuming the bare schema.
		XNamespace ns = root.Name.Namespace;

		// Only our own rule is replaced; the bucket owner's other rules are kept untouched.
		foreach (var existingRule in root.Elements(ns + "Rule")
			.Where(r => (string?)r.Element(ns + "ID") == RetentionRuleId)
			.ToList())
			existingRule.Remove();

		// Days is only added when positive, so Expiration never carries zero or a negative number.
		if (days > 0)
		{
			root.Add(new XElement(ns + "Rule",
				new XElement(ns + "ID", RetentionRuleId),
				new XElement(ns + "Filter", new XElement(ns + "Prefix", "s/")),
				new XElement(ns + "Status", "Enabled"),
				new XElement(ns + "Expiration", new XElement(ns + "Days", days))));
		}

		// Single-line output keeps the body bytes, and therefore the MD5 and signature,
		// deterministic.
		return root.Elements(ns + "Rule").Any()
			? root.ToString(SaveOptions.DisableFormatting)
			: null; // no rules at all - callers must delete the configuration, not PUT it
	}

	/// <summary>
	/// List the bucket with max-keys=0 — confirms the endpoint, credentials and bucket in one
	/// round trip without reading or writing any objects.
	/// </summary>
	public async Task<CloudCheck> CheckAsync(CancellationToken ct = default)
	{
		// The signed query must list the same parameters and values as the URL string below.
		var query = new Dictionary<string, string> { ["list-type"] = "2", ["max-keys"] = "0" };
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, $"{_scheme}://{_host}/{_bucket}?list-type=2&max-keys=0");
			Sign(request, "/" + _bucket, query, []);
			using var response = await SendAsync(request, 0, ct);
			// Any 2xx counts as working; failures become a message instead of an exception.
			if (response.IsSuccessStatusCode) return CloudCheck.Working;
			var body = await response.Content.ReadAsStringAsync(ct);
			return CloudCheck.Failed(Explain((int)response.StatusCode, body));
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException
			or UriFormatException or InvalidOperationException)
		{
			// Other exception types still propagate to the caller.
			return CloudCheck.Failed("Could not reach the bucket: " + ex.Message);
		}
	}

	// ----- internals -----

	/// <returns>The parsed media type, or null when the value is absent or malformed.</returns>
	internal static System.Net.Http.Headers.MediaTypeHeaderValue? ParseContentType(string? contentType)
		=> string.IsNullOrWhiteSpace(contentType)
			? null
			: System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(contentType, out var parsed)
				? parsed
				: null; // malformed -> store without Content-Type rather than failing the upload

	private void Sign(HttpRequestMessage request, string canonicalUri,
		IReadOnlyDictionary<string, string> query, byte[] body)
	{
		var now = DateTime.UtcNow;
		// Reuses the cached hash for empty bodies; the same hash is both signed and sent in the
		// header.
		var payloadHash = body.Length == 0 ? EmptyBodyHash : AwsV4Signer.Sha256Hex(body);
		// The timestamp comes from the same instant passed to the signer, so the header and
		// signature agree.
		var amzDate = now.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);

		var headers = new Dictionary<string, string>
		{
			["host"] = _host,
			["x-amz-content-sha256"] = payloadHash,
			["x-amz-date"] = amzDate
		};
		var signed = AwsV4Signer.Sign(request.Method.Method, canonicalUri, query, headers, payloadHash,
			_accessKeyId, _secretAccessKey, Region, Service, now);

		// TryAddWithoutValidation keeps the values byte-for-byte as signed, with no reformatting
		// by HttpClient.
		request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
		request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
		request.Headers.TryAddWithoutValidation("Authorization", signed.Authorization);
	}

	private static async Task EnsureOkAsync(HttpResponseMessage response, string what, CancellationToken ct)
	{
		// Only non-success responses have their body read, for the message.
		if (response.IsSuccessStatusCode) return;
		var body = await response.Content.ReadAsStringAsync(ct);
		throw new InvalidOperationException($"R2 refused to {what} ({(int)response.StatusCode}): {Explain((int)response.StatusCode, body)}");
	}

	// HttpClient.Timeout is infinite, so the per-request deadline carries the upload budget.
	private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

	/// <summary>Turns a failed response into a message for the operator.</summary>
	private static string Explain(int status, string body)
	{
		// The body is cut to 300 characters so that a long error page does not flood the
		// operator's message.
		var detail = string.IsNullOrWhiteSpace(body) ? "" : "  " + (body.Length > 300 ? body[..300] + "…" : body);
		return status switch
		{
			403 => "access denied - check the access key, secret, and that the token can write this bucket." + detail,
			404 => "no such bucket - check the bucket name and account id." + detail,
			_ => $"HTTP {status}.{detail}"
		};
	}
}
