using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GalnoRel.Delivery.Ntfy;

/// <summary>
/// Send one finished part to someone's phone through <see href="https://ntfy.sh">ntfy.sh</see> - a free service for pushing small notes to a phone with no account and no pairing. The booth sends to a topic name the visitor typed, and ntfy's own app on their phone, subscribed to that same name, pops the note up.
/// </summary>
public sealed class NtfyNotifier
{
	/// <summary>Notes, polls and test posts - ten seconds each.</summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>Downloads, which set their own deadline and do not follow redirects.</summary>
	static readonly HttpClient Files = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

	/// <summary>Held-open subscriptions, which time out on silence rather than on length.</summary>
	static readonly HttpClient Streams = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

	/// <summary>Where the notes go - <c>ntfy.sh/&lt;topic&gt;</c>.</summary>
	public string Endpoint { get; }

	public NtfyNotifier(string topic)
	{
		if (string.IsNullOrWhiteSpace(topic))
			throw new ArgumentException("An ntfy topic is required.");
		Endpoint = EndpointFor(topic);
	}

	/// <summary>A notifier for <paramref name="topic"/>, or <c>null</c> when there is no topic to send to.</summary>
	public static NtfyNotifier? FromTopic(string? topic) =>
		string.IsNullOrWhiteSpace(topic) ? null : new NtfyNotifier(topic);

	//~ How someone types a topic, and how the booth then puts it on the wire. A topic is usually a bare name, but people also paste "ntfy.sh/name" or a whole address, so these split a pasted ntfy.sh address from a bare name and build the endpoint, in settings and on the wire alike. See https://docs.ntfy.sh/ .

	/// <summary>The default ntfy service.</summary>
	const string OurService = "ntfy.sh";

	/// <summary>A typed topic with any ntfy.sh address around it stripped to the bare name (or the service address alone when no name follows it); anything else comes back trimmed, as it arrived.</summary>
	public static string NormalizeTopic(string? typed)
	{
		// Trailing slashes go first, so "ntfy.sh/" matches the bare host below and "ntfy.sh/name/"
		// yields "name".
		string topic = (typed ?? "").Trim().TrimEnd('/');
		if (topic.Length == 0)
			return "";
		string bare = topic;
		foreach (string scheme in new[] { "https://", "http://" })
			if (bare.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
			{
				bare = bare[scheme.Length..];
				break;
			}
		// A match on the host alone returns the service address rather than an empty string.
		// Problem then reports the missing name instead of treating the field as blank.
		foreach (string host in new[] { OurService, "www." + OurService })
			if (string.Equals(bare, host, StringComparison.OrdinalIgnoreCase))
				return "https://" + OurService;
			else if (bare.StartsWith(host + "/", StringComparison.OrdinalIgnoreCase))
				return bare[(host.Length + 1)..].Trim('/');
		// The original trimmed text comes back, scheme and all, when the host is anything but
		// ntfy.sh. EndpointFor relies on that scheme to pass a full address through.
		return topic;
	}

	/// <summary>Where the notes go for a typed topic - <see cref="NormalizeTopic"/> with the address filled in. A full address passes through, and <c>ntfy.sh/ntfy.sh/name</c> is stripped rather than doubled.</summary>
	public static string EndpointFor(string typed)
	{
		// Normalising first means "ntfy.sh/ntfy.sh/name" has already become "ntfy.sh/name" here.
		// That "ntfy.sh" prefix contains a dot, so it is read as a host and is not doubled.
		string topic = NormalizeTopic(typed);
		if (topic.Length == 0)
			return "";
		if (topic.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || topic.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
			return topic;
		//~ "host.tld/name" is a host - anything else is a topic on OurService.
		int slash = topic.IndexOf('/');
		bool hostThenPath = slash > 0 && topic[..slash].Contains('.');
		return (hostThenPath ? "https://" : "https://" + OurService + "/") + topic;
	}

	/// <summary>What is wrong with <paramref name="typed"/> as an ntfy topic, or <c>null</c> when it looks usable.</summary>
	public static string? Problem(string typed)
	{
		// A blank field is not a problem, because FromTopic turns it into no notifier at all.
		string topic = NormalizeTopic(typed);
		if (topic.Length == 0)
			return null;
		if (!Uri.TryCreate(EndpointFor(topic), UriKind.Absolute, out var destination) || destination.Scheme is not ("https" or "http"))
			return "That is not a topic name or a server address.";
		string name = Uri.UnescapeDataString(destination.AbsolutePath).Trim('/');
		if (name.Length == 0)
			return "The topic name is missing - a server address on its own does not reach anything.";
		// For example, a 65-character name is rejected here even if every character is allowed.
		if (name.Length > 64)
			return "Topic names can be at most 64 characters.";
		foreach (char letter in name)
			if (!char.IsAsciiLetterOrDigit(letter) && letter is not ('-' or '_'))
				return letter == ' '
					? "Topic names cannot contain spaces - use a dash instead."
					: $"Topic names can only use letters, digits, \"-\" and \"_\", so \"{letter}\" will not work.";
		return null;
	}

	//~ Hearing the phone, not ringing it. A poll with "since" asks the server for the notes after a given one (see https://docs.ntfy.sh/subscribe/api/ ).

	/// <summary>Notes posted to the topic after <paramref name="since"/> (an id from <see cref="ListenAsync"/>, or any value ntfy accepts), oldest first, each as its id and its text. Any failure gives back what was found so far.</summary>
	public static async Task<IReadOnlyList<(string Id, string Message)>> PollAsync(string server, string topic, string since, CancellationToken ct = default)
	{
		var found = new List<(string, string)>();
		try
		{
			// Both the topic and "since" are escaped, so a topic with reserved characters cannot
			// change the query.
			string url = $"{server.TrimEnd('/')}/{Uri.EscapeDataString(topic)}/json?poll=1&since={Uri.EscapeDataString(since)}";
			using var response = await Http.GetAsync(url, ct);
			if (!response.IsSuccessStatusCode)
				return found;
			// ntfy answers one JSON object per line. Blank lines are dropped, and a line that does
			// not parse is skipped without losing the rest.
			foreach (string line in (await response.Content.ReadAsStringAsync(ct)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				try
				{
					using var json = JsonDocument.Parse(line);
					JsonElement note = json.RootElement;
					// Only "message" events count. Keepalive and open events come on the same
					// lines and are ignored.
					if (note.TryGetProperty("event", out JsonElement kind) && kind.GetString() == "message" && note.TryGetProperty("id", out JsonElement id) && note.TryGetProperty("message", out JsonElement text))
						found.Add((id.GetString() ?? "", text.GetString() ?? ""));
				}
				catch (JsonException) { }
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException) { }
		return found;
	}

	/// <summary>
	/// Hold the line to the topic open and hand <paramref name="onMessage"/> every note posted after <paramref name="since"/> (oldest first, id and text), until it answers <c>false</c>, the <paramref name="ct"/> acts, or two minutes of nothing at all go by - longer than the server's own keepalive, so silence that long means the line is gone rather than quiet. ntfy holds a stream open on <c>/&lt;topic&gt;/json</c> and sends keepalives on it (see https://docs.ntfy.sh/subscribe/api/ ), so a note arrives as soon as it is posted.
	/// </summary>
	/// <returns>The last id that was in reach and why the line ended - or <c>null</c> when <paramref name="onMessage"/> asked to stop or the caller canceled.</returns>
	public static async Task<(string Last, string? Problem)> ListenAsync(string server, string topic, string since, Func<string, string, bool> onMessage, CancellationToken ct = default)
	{
		try
		{
			// Without "poll=1" the server keeps the response open, which is why this uses the
			// Streams client with no overall timeout.
			string url = $"{server.TrimEnd('/')}/{Uri.EscapeDataString(topic)}/json?since={Uri.EscapeDataString(since)}";
			// ResponseHeadersRead returns as soon as the headers arrive, so reading can start
			// while the body is still streaming.
			using var response = await Streams.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
			if (!response.IsSuccessStatusCode)
				return (since, $"answered {(int)response.StatusCode}");
			Stream source = await response.Content.ReadAsStreamAsync(ct);
			using var reader = new StreamReader(source);
			while (true)
			{
				// A fresh linked source is made for each line. Every keepalive therefore restarts
				// the two-minute window, and the caller's token still ends the wait.
				using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
				quiet.CancelAfter(TimeSpan.FromMinutes(2));
				string? line;
				try { line = await reader.ReadLineAsync(quiet.Token); }
				//~ Our own deadline, not the caller's: no keepalive came within the window, so the line is gone without anyone else closing it.
				catch (OperationCanceledException) when (!ct.IsCancellationRequested)
				{
					return (since, "no keepalive for two minutes");
				}
				// A null line means end of stream. The server hung up cleanly rather than going
				// silent.
				if (line is null)
					return (since, "the server closed the line");
				try
				{
					using var json = JsonDocument.Parse(line);
					JsonElement note = json.RootElement;
					if (note.TryGetProperty("event", out JsonElement kind) && kind.GetString() == "message" && note.TryGetProperty("id", out JsonElement id) && note.TryGetProperty("message", out JsonElement text))
					{
						// "since" moves forward before the callback runs. Every return after this
						// point then hands back the newest id seen, ready to resume from.
						since = id.GetString() ?? since;
						if (!onMessage(since, text.GetString() ?? ""))
							return (since, null);
					}
				}
				catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
			}
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
		{
			// A canceled caller gets a null reason, matching a callback that asked to stop. Only
			// real failures carry a message.
			return (since, ct.IsCancellationRequested ? null : ex.Message);
		}
	}

	/// <summary>Post one note to <c>&lt;server&gt;/&lt;topic&gt;</c> and say whether it was accepted.</summary>
	public static async Task<bool> PostAsync(string server, string topic, string body, CancellationToken ct = default)
	{
		try
		{
			using var content = new StringContent(body, Encoding.UTF8);
			using var response = await Http.PostAsync(server.TrimEnd('/') + "/" + Uri.EscapeDataString(topic), content, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
		{
			return false;
		}
	}

	/// <summary>
	/// Fetch a finished file from <paramref name="url"/>. <paramref name="maxBytes"/> caps it; anything bigger, an unsuccessful answer or a redirect comes back <c>null</c>, as does a failure or a timeout.
	/// The download gets a minute where everything else gets ten seconds - it is a whole model, not a note.
	/// </summary>
	public static async Task<byte[]?> DownloadAsync(string url, int maxBytes, CancellationToken ct = default)
	{
		try
		{
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The minute covers headers and body together, because the client itself has no
			// timeout.
			deadline.CancelAfter(TimeSpan.FromSeconds(60));
			using var response = await Files.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
			// A declared length over the cap is refused before any body is read. When no length is
			// declared, the loop below still enforces the cap.
			if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maxBytes)
				return null;
			await using Stream body = await response.Content.ReadAsStreamAsync(deadline.Token);
			using var copy = new MemoryStream();
			byte[] buffer = new byte[81920];
			for (int read; (read = await body.ReadAsync(buffer, deadline.Token)) > 0;)
			{
				// The check happens before writing, so the copy never holds more than maxBytes.
				// For example, with a 100-byte cap, 90 read plus 20 more is refused.
				if (copy.Length + read > maxBytes)
					return null;
				copy.Write(buffer, 0, read);
			}
			return copy.ToArray();
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
		{
			return null;
		}
	}

	/// <summary>Send one note. <paramref name="click"/>, when given, makes the note the way back to the monitor page: it goes out both as the <c>Click</c> header (https://docs.ntfy.sh/publish/#click-action ) and as a visible <c>Actions</c> button (https://docs.ntfy.sh/publish/#action-buttons ).</summary>
	/// <returns><c>true</c> when the service accepted the note.</returns>
	public async Task<bool> SendAsync(string title, string message, bool urgent = false, string? tags = null, CancellationToken ct = default, string? click = null) =>
		(await SendDetailedAsync(title, message, urgent, tags, ct, click)).Ok;

	/// <summary>
	/// Send one note and say why it did not arrive, in words the visitor can act on.
	/// A 400 or a 404 is reported as the topic name being refused; 429 is the service refusing a fast run of notes; 401/403 a topic that needs a login.
	/// </summary>
	public async Task<NtfySendResult> SendDetailedAsync(string title, string message, bool urgent = false, string? tags = null, CancellationToken ct = default, string? click = null)
	{
		// If the endpoint cannot be parsed, messages still name ntfy.sh rather than being empty.
		string host = Uri.TryCreate(Endpoint, UriKind.Absolute, out Uri? destination) ? destination.Host : OurService;
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new StringContent(message ?? "", Encoding.UTF8) };
			if (!string.IsNullOrWhiteSpace(title))
				request.Headers.TryAddWithoutValidation("Title", Ascii(title));
			request.Headers.TryAddWithoutValidation("Priority", urgent ? "high" : "default");
			if (!string.IsNullOrWhiteSpace(tags))
				request.Headers.TryAddWithoutValidation("Tags", tags);
			// Only http and https links become Click and Actions, so other schemes never reach the
			// note.
			if (Uri.TryCreate(click, UriKind.Absolute, out Uri? target) && target.Scheme is "https" or "http")
			{
				request.Headers.TryAddWithoutValidation("Click", target.AbsoluteUri);
				//~ "view, <label>, <url>" (https://docs.ntfy.sh/publish/#action-buttons ) - same address as Click, on a button labelled so it reads at a glance.
				request.Headers.TryAddWithoutValidation("Actions", "view, Open monitor, " + target.AbsoluteUri);
			}
			using var response = await Http.SendAsync(request, ct);
			if (response.IsSuccessStatusCode)
				return new NtfySendResult(true, "Sent.");
			int code = (int)response.StatusCode;
			string reason = code switch
			{
				400 or 404 => $"{host} would not accept that topic name. Check it for spaces or punctuation, and use a made-up name of your own rather than an ordinary word.",
				401 or 403 => $"{host} refused the booth - that topic needs a login or an access token.",
				429 => $"{host} is holding the booth off for sending too often. Wait a minute and try again.",
				_ => $"{host} answered {code} {response.ReasonPhrase}.",
			};
			return new NtfySendResult(false, reason);
		}
		catch (TaskCanceledException) when (!ct.IsCancellationRequested)
		{
			return new NtfySendResult(false, $"No answer from {host} within ten seconds - check the booth's internet.");
		}
		catch (OperationCanceledException)
		{
			return new NtfySendResult(false, "Canceled.");
		}
		catch (HttpRequestException ex)
		{
			return new NtfySendResult(false, $"Could not reach {host}: {ex.Message}");
		}
	}

	/// <summary>The title goes out in a header, and the text typed in may be anything - swap every character outside ASCII for '?'.</summary>
	static string Ascii(string value)
	{
		var ascii = new StringBuilder(value.Length);
		foreach (char letter in value)
			ascii.Append(letter < 128 ? letter : '?');
		return ascii.ToString();
	}
}

/// <summary>What <see cref="NtfyNotifier.SendDetailedAsync"/> found out - <paramref name="Message"/> reads like a sentence, ready to put beside the visitor's field.</summary>
public readonly record struct NtfySendResult(bool Ok, string Message);
