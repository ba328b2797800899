using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalnoRel.Delivery.S3;

/// <summary>
/// AWS Signature Version 4, which R2's S3 API takes: the request in canonical form, hashed, then
/// signed with a key derived from the secret, the day, the region and the service.
/// </summary>
internal static class AwsV4Signer
{
	/// <summary>What a signed request carries: the value of its Authorization header.</summary>
	internal sealed record Signed(string Authorization);

	/// <summary>Lower-case hex SHA-256, the form every hash in a signature takes.</summary>
	public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

	/// <summary>
	/// Signs one request. <paramref name="headers"/> are the headers to sign (host and the x-amz ones),
	/// <paramref name="canonicalUri"/> the path as sent, <paramref name="query"/> its parameters.
	/// </summary>
	public static Signed Sign(string method, string canonicalUri, IReadOnlyDictionary<string, string> query,
		IReadOnlyDictionary<string, string> headers, string payloadHash, string accessKeyId, string secretAccessKey,
		string region, string service, DateTime now)
	{
		string day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		string stamp = now.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);

		// Each path segment is escaped once (S3 does not escape twice); the slashes stay.
		string path = string.Join('/', canonicalUri.Split('/').Select(Uri.EscapeDataString));
		// Parameters are escaped, then sorted by name and value; one with no value keeps its '='.
		string canonicalQuery = string.Join('&', query
			.Select(p => (Name: Uri.EscapeDataString(p.Key), Value: Uri.EscapeDataString(p.Value)))
			.OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
			.Select(p => p.Name + "=" + p.Value));
		// Header names in lower case and sorted; values trimmed.
		var signedHeaders = headers
			.Select(h => (Name: h.Key.Trim().ToLowerInvariant(), Value: h.Value.Trim()))
			.OrderBy(h => h.Name, StringComparer.Ordinal)
			.ToList();
		string names = string.Join(';', signedHeaders.Select(h => h.Name));

		string canonicalRequest = string.Join('\n',
			method.ToUpperInvariant(),
			path,
			canonicalQuery,
			string.Concat(signedHeaders.Select(h => h.Name + ":" + h.Value + "\n")),
			names,
			payloadHash);

		string scope = $"{day}/{region}/{service}/aws4_request";
		string stringToSign = string.Join('\n',
			"AWS4-HMAC-SHA256", stamp, scope, Sha256Hex(Encoding.UTF8.GetBytes(canonicalRequest)));

		// The signing key is the secret run through the day, the region, the service and the fixed terminator.
		byte[] key = Encoding.UTF8.GetBytes("AWS4" + secretAccessKey);
		foreach (string part in new[] { day, region, service, "aws4_request" })
			key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
		string signature = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));

		return new Signed($"AWS4-HMAC-SHA256 Credential={accessKeyId}/{scope}, SignedHeaders={names}, Signature={signature}");
	}
}
