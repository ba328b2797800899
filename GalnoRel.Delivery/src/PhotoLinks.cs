using System.Net.Http.Headers;
using System.Text.Json;
using GalnoRel.Core;
using GalnoRel.Delivery.S3;

namespace GalnoRel.Delivery;

/// <summary>
/// The two public links a capture produces: the page a guest opens (a gallery
/// when the station is online, the file itself on-prem), and the file behind
/// it. <see cref="OnVenueWifiOnly"/> carries the operator's knowledge that the
/// URL is a private address - the panel shows that instead of guessing.
/// </summary>
public sealed record PhotoLink(string? ViewUrl, string? MediaUrl, bool OnVenueWifiOnly, bool IsGalleryPage = false)
{
    /// <summary>Nothing to share - not on the online tier and no public
    /// base URL to build a LAN link from.</summary>
    public static PhotoLink None { get; } = new(null, null, false);
}

/// <summary>
/// Uploads photos straight to Cloudinary so copies on the other providers carry
/// a public URL instead of a LAN address. Uses an unsigned upload preset, which
/// keeps the API secret off the booth machine entirely; the preset only permits
/// uploads (no overwrite or deletion), and Cloudinary's moderation add-on can be
/// enabled on it. Needs an internet connection - strictly an online tier.
/// </summary>
public sealed class CloudinaryPhotoHost
{
    /// <summary>
    /// Infinite client timeout; each upload bounds itself with a size-based token instead, since
    /// one shared HttpClient cannot vary its timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _cloudName;
    private readonly string _uploadPreset;

    public CloudinaryPhotoHost(string cloudName, string uploadPreset)
    {
        if (string.IsNullOrWhiteSpace(cloudName) || string.IsNullOrWhiteSpace(uploadPreset))
            throw new ArgumentException("Cloudinary needs a cloud name and an unsigned upload preset.");
        _cloudName = cloudName.Trim();
        _uploadPreset = uploadPreset.Trim();
    }

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://api.cloudinary.com";

    public string UploadEndpoint => BaseUrl + "/v1_1/" + _cloudName + "/image/upload";
    public string VideoUploadEndpoint => BaseUrl + "/v1_1/" + _cloudName + "/video/upload";

    /// <summary>Uploads a still, an animated GIF or an MP4 clip and returns its
    /// secure URL. MP4 clips go to the video endpoint.</summary>
    public async Task<string> UploadAsync(byte[] imageData, bool animated, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        var kind = MediaFormat.IsMp4(imageData)
            ? MediaKind.Mp4
            : (animated ? MediaKind.Gif : MediaKind.Jpeg);

        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(imageData);
        file.Headers.ContentType = new MediaTypeHeaderValue(MediaFormat.ContentType(kind));
        form.Add(file, "file", (kind == MediaKind.Mp4 ? "video" : "photos") + MediaFormat.Extension(kind));
        form.Add(new StringContent(_uploadPreset), "upload_preset");

        // Videos are large and encode server-side - give them more headroom than a still.
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Example: a 3 MB file (3,145,728 bytes) gets 90 + 96 = 186 seconds.
            timeout.CancelAfter(Recipients.UploadTimeout(imageData.Length));
            var endpoint = kind == MediaKind.Mp4 ? VideoUploadEndpoint : UploadEndpoint;
            using HttpResponseMessage response = await Http.PostAsync(endpoint, form, timeout.Token);
            // The body read uses only the caller's token, so the upload deadline no longer applies
            // once the response has arrived.
            string body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Cloudinary refused the upload ({(int)response.StatusCode}): {Shorten(body)}");

            using JsonDocument json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("secure_url", out JsonElement url) &&
                url.GetString() is { Length: > 0 } secureUrl)
                return secureUrl;
            throw new InvalidOperationException("Cloudinary accepted the upload but returned no URL.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Cloudinary did not finish receiving the upload in time.");
        }
    }

    /// <summary>
    /// Cloudinary transforms on URL delivery, so the smaller copy costs nothing
    /// to create: the email hero stays under SMTP budgets instead of carrying
    /// the full-size GIF. Still images get a smaller JPEG the same way.
    /// </summary>
    public static string SmallVariant(string secureUrl)
    {
        // A URL without "/upload/" is returned unchanged, so a non-Cloudinary URL still works as
        // the small link.
        int marker = secureUrl.IndexOf("/upload/", StringComparison.Ordinal);
        if (marker < 0) return secureUrl;
        string transform = secureUrl.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
            ? "w_600/"
            : "w_800,q_70/";
        // Example: ".../upload/v1/a.gif" becomes ".../upload/w_600/v1/a.gif"; other files get
        // width 800 at quality 70.
        return secureUrl[..(marker + "/upload/".Length)] + transform + secureUrl[(marker + "/upload/".Length)..];
    }

    private static string Shorten(string text) => text.Length <= 200 ? text : text[..200] + "...";
}

/// <summary>
/// Mints the link a guest's QR code and the notification mail carry. Priority:
/// R2 + the share page -> Cloudinary -> else the on-site link the booth already
/// hosts. <see cref="HostsOnline"/> drives the station's online LED.
/// </summary>
public sealed class PhotoLinks
{
    private readonly LocalPhotoServer? _local;
    private readonly string? _publicBaseUrl;
    private readonly CloudinaryPhotoHost? _cloud;
    private readonly R2PhotoHost? _r2;

    public PhotoLinks(
        LocalPhotoServer? local,
        string? publicBaseUrl,
        CloudinaryPhotoHost? cloud,
        R2PhotoHost? r2 = null)
    {
        _local = local;
        _publicBaseUrl = string.IsNullOrWhiteSpace(publicBaseUrl)
            ? null
            : publicBaseUrl.TrimEnd('/');
        _cloud = cloud;
        _r2 = r2;
    }

    /// <summary>True while the station can publish to a public host (Cloudinary or R2).</summary>
    public bool HostsOnline => _cloud is not null || _r2 is not null;

    public async Task<PhotoLink> ForAsync(byte[] imageData, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        bool animated = LooksLikeGif(imageData);
        // R2 takes priority over Cloudinary when both are configured; the local server is only the
        // fallback.
        if (_r2 is not null)
            return await _r2.ForAsync(imageData, ct);
        if (_cloud is not null)
        {
            string secureUrl = await _cloud.UploadAsync(imageData, animated, ct);
            // MP4 gets no media URL because the resize transform applies to images.
            return MediaFormat.IsMp4(imageData)
                ? new PhotoLink(secureUrl, null, false)
                : new PhotoLink(
                    secureUrl,
                    CloudinaryPhotoHost.SmallVariant(secureUrl),
                    false);
        }

        return ForLocal(imageData, animated);
    }

    public PhotoLink ForLocal(byte[] imageData, bool animated)
    {
        if (_local is null) return PhotoLink.None;
        string url = _local.PublishPhoto(imageData, animated);
        if (_publicBaseUrl is null)
            return new PhotoLink(url, null, OnVenueWifiOnly: true);
        // Only the file name is kept from the LAN URL and put under the public base, so both URLs
        // name the same served file.
        string publicUrl = _publicBaseUrl + "/photos/" + url[(url.LastIndexOf('/') + 1)..];
        return new PhotoLink(publicUrl, MediaFormat.IsMp4(imageData) ? null : publicUrl, false);
    }

    /// <summary>
    /// GIF magic at the head of the file. Everything that decides to animate a
    /// photo asks this one place, so "is it a GIF" has a single answer.
    /// </summary>
    public static bool LooksLikeGif(byte[] data) => MediaFormat.IsGif(data);
}
