using System.Globalization;
using GalnoRel.Delivery.S3;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

/// <summary>
/// An R2 bucket for the tests: a StandInServer that keeps objects in memory and answers 403
/// to any request whose Signature Version 4 does not match what arrived.
/// </summary>
public sealed class R2BucketStandIn : IDisposable
{
    public const string KeyId = "AKIDTEST";
    public const string Secret = "test-secret";
    public Dictionary<string, byte[]> Objects { get; } = new();
    public StandInServer Server { get; }

    public R2BucketStandIn() => Server = new StandInServer(Answer);

    /// <summary>R2Storage pointed at this stand-in.</summary>
    public R2Storage Storage() => new("account", "bucket", KeyId, Secret, new Uri(Server.BaseUrl));

    private StandInReply Answer(StandInRequest request)
    {
        if (!SignatureHolds(request)) return new StandInReply(403, "<Error>SignatureDoesNotMatch</Error>", "application/xml");
        string path = request.PathAndQuery.Split('?')[0];
        lock (Objects)
        {
            switch (request.Method)
            {
                case "PUT":
                    Objects[path] = request.Body;
                    return new StandInReply(200, "");
                case "DELETE":
                    return Objects.Remove(path) ? new StandInReply(204, "") : new StandInReply(404, "");
                default:
                    return Objects.TryGetValue(path, out var bytes) ? new StandInReply(200, "") { Bytes = bytes }
                        : request.PathAndQuery.Contains("list-type=2") ? new StandInReply(200, "<ListBucketResult/>", "application/xml")
                        : new StandInReply(404, "<Error>NoSuchKey</Error>", "application/xml");
            }
        }
    }

    /// <summary>Signs what arrived the way the spec says and compares it with the Authorization sent.</summary>
    private static bool SignatureHolds(StandInRequest request)
    {
        string? payloadHash = request.Headers["x-amz-content-sha256"];
        string? stamp = request.Headers["x-amz-date"];
        if (payloadHash != AwsV4Signer.Sha256Hex(request.Body) || stamp is null) return false;
        string[] parts = request.PathAndQuery.Split('?', 2);
        var query = (parts.Length > 1 ? parts[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
        var headers = new Dictionary<string, string>
        {
            ["host"] = request.Headers["Host"]!,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = stamp,
        };
        var when = DateTime.ParseExact(stamp, "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var expected = AwsV4Signer.Sign(request.Method, Uri.UnescapeDataString(parts[0]), query, headers, payloadHash,
            KeyId, Secret, "auto", "s3", when);
        return request.Headers["Authorization"] == expected.Authorization;
    }

    public void Dispose() => Server.Dispose();
}
