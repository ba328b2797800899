using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace GalnoRel.Delivery.Apns;

/// <summary>What became of one <see cref="ApnsClient.SendAsync"/>.</summary>
public enum ApnsOutcome
{
	/// <summary>Apple accepted it - it is now that phone's to deliver.</summary>
	Sent,
	/// <summary>Gone for good: the app was uninstalled, or the token belongs to the other APNs environment or another topic. Resending can only repeat this answer.</summary>
	BadToken,
	/// <summary>The provider token was refused - a wrong team id, key or signature. Nothing about the device is at fault.</summary>
	BadProviderToken,
	/// <summary>Anything else (a transport failure, a timeout or another rejection).</summary>
	Failed,
}

/// <summary>A minimal APNs provider: posts one prepared payload to one device.</summary>
public static class ApnsClient
{
	/// <summary>One client for every device over HTTP/2, which APNs requires with no fallback; pooled connections are recycled every half hour.</summary>
	static readonly HttpClient Http = new(new SocketsHttpHandler
	{
		PooledConnectionLifetime = TimeSpan.FromMinutes(30),
	})
	{
		// Requests use HTTP/2 with RequestVersionExact. A connection that cannot speak HTTP/2
		// fails instead of falling back to HTTP/1.1.
		Timeout = TimeSpan.FromSeconds(15),
		DefaultRequestVersion = HttpVersion.Version20,
		DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
	};

	/// <summary>Why the latest send did not go out, in a line for the log; null after one that did.</summary>
	public static string? LastError { get; private set; }

	/// <summary>Send <paramref name="payloadJson"/> to one device. The (signed, reusable) provider <paramref name="providerToken"/> authorises it; <paramref name="sandbox"/> picks APNs' sandbox host for a phone running a development build.</summary>
	public static Task<ApnsOutcome> SendAsync(string providerToken, string deviceToken, bool sandbox, string topic, string payloadJson, CancellationToken ct = default)
	{
		// A device token only works against the host of the environment that issued it. The wrong
		// choice here comes back as a bad token.
		string host = sandbox ? "api.sandbox.push.apple.com" : "api.push.apple.com";
		return SendAsync("https://" + host, providerToken, deviceToken, topic, payloadJson, ct);
	}

	/// <summary>The same send to <paramref name="origin"/> rather than Apple's host, so tests answer it from a stand-in.</summary>
	internal static async Task<ApnsOutcome> SendAsync(string origin, string providerToken, string deviceToken, string topic, string payloadJson, CancellationToken ct = default)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Post, $"{origin}/3/device/{deviceToken}")
			{
				// A message built by hand does not take the client's defaults, so it asks for HTTP/2 itself.
				Version = Http.DefaultRequestVersion,
				VersionPolicy = Http.DefaultVersionPolicy,
				Content = new StringContent(payloadJson, Encoding.UTF8, "application/json"),
			};
			request.Headers.TryAddWithoutValidation("authorization", $"bearer {providerToken}");
			request.Headers.TryAddWithoutValidation("apns-topic", topic);
			request.Headers.TryAddWithoutValidation("apns-push-type", "alert");
			//~ Priority 10 delivers immediately; expiry in one hour, written as Unix seconds in the invariant culture.
			request.Headers.TryAddWithoutValidation("apns-priority", "10");
			// The expiry is an absolute time one hour from now, so APNs can keep retrying an
			// offline phone until then and then drop the note.
			request.Headers.TryAddWithoutValidation("apns-expiration", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
			using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				LastError = null;
				return ApnsOutcome.Sent;
			}
			// The rejection reason is in the JSON body, for example {"reason":"BadDeviceToken"}.
			// The body is matched as plain text rather than parsed.
			string reason = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			LastError = $"APNs answered {(int)response.StatusCode} {reason}".Trim();
			// A 410 or a token-specific reason is checked before 403, so a device fault is never
			// reported as a provider-token fault.
			if (response.StatusCode == HttpStatusCode.Gone || reason.Contains("BadDeviceToken", StringComparison.Ordinal) || reason.Contains("DeviceTokenNotForTopic", StringComparison.Ordinal))
				return ApnsOutcome.BadToken;
			if (response.StatusCode == HttpStatusCode.Forbidden) //~ an invalid signature, team id, or bundle id - the provider token is what is wrong, not the device
				return ApnsOutcome.BadProviderToken;
			return ApnsOutcome.Failed;
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
		{
			//~ No answer at all (no route, a dropped connection, the deadline above).
			LastError = ex.Message;
			return ApnsOutcome.Failed;
		}
	}
}
