using System.Text;
using GalnoRel.Delivery.S3;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class R2StorageTests
{
    [Fact]
    public void The_signer_matches_the_example_in_the_signature_version_4_spec()
    {
        string emptyHash = AwsV4Signer.Sha256Hex([]);
        var headers = new Dictionary<string, string>
        {
            ["Host"] = "examplebucket.s3.amazonaws.com",
            ["Range"] = "bytes=0-9",
            ["x-amz-content-sha256"] = emptyHash,
            ["x-amz-date"] = "20130524T000000Z",
        };

        var signed = AwsV4Signer.Sign("GET", "/test.txt", new Dictionary<string, string>(), headers, emptyHash,
            "AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY", "us-east-1", "s3",
            new DateTime(2013, 5, 24, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request, " +
            "SignedHeaders=host;range;x-amz-content-sha256;x-amz-date, " +
            "Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41", signed.Authorization);
    }

    [Fact]
    public async Task Put_get_retention_and_check_go_through_signed_requests()
    {
        using var bucket = new R2BucketStandIn();
        var storage = bucket.Storage();

        await storage.PutAsync("s/CODE/strip.jpg", [1, 2, 3], "image/jpeg", "public, max-age=60");
        byte[]? back = await storage.GetAsync("s/CODE/strip.jpg");
        byte[]? missing = await storage.GetAsync("s/CODE/none.jpg");
        await storage.SetRetentionDaysAsync(30);
        var check = await storage.CheckAsync();

        Assert.Equal([1, 2, 3], back);
        Assert.Null(missing);
        string rules = Encoding.UTF8.GetString(bucket.Objects["/bucket"]);
        Assert.Contains("<ID>galnorel-retention</ID>", rules);
        Assert.Contains("<Prefix>s/</Prefix>", rules);
        Assert.Contains("<Days>30</Days>", rules);
        Assert.True(check.Ok);
        Assert.NotNull(R2Storage.ClockSkew);
    }

    [Fact]
    public async Task A_refused_signature_fails_the_upload_and_the_check_explains_it()
    {
        using var bucket = new R2BucketStandIn();
        var wrongSecret = new R2Storage("account", "bucket", R2BucketStandIn.KeyId, "not-the-secret", new Uri(bucket.Server.BaseUrl));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => wrongSecret.PutAsync("s/C/a.jpg", [1], "image/jpeg"));
        var check = await wrongSecret.CheckAsync();

        Assert.Contains("(403)", refused.Message);
        Assert.False(check.Ok);
        Assert.StartsWith("access denied", check.Message);
        Assert.Empty(bucket.Objects);
    }

    [Fact]
    public void Clearing_retention_keeps_the_owners_other_rules()
    {
        const string existing = "<LifecycleConfiguration><Rule><ID>owner</ID><Status>Enabled</Status></Rule>" +
            "<Rule><ID>galnorel-retention</ID><Expiration><Days>9</Days></Expiration></Rule></LifecycleConfiguration>";

        string? merged = R2Storage.MergeRetentionRule(existing, 0);

        Assert.Contains("<ID>owner</ID>", merged);
        Assert.DoesNotContain("galnorel-retention", merged);
        Assert.Null(R2Storage.MergeRetentionRule("<LifecycleConfiguration/>", 0));
    }
}
