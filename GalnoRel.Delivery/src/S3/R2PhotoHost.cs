using System.Text;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery.S3;

/// <summary>
/// Puts a finished session in the booth's bucket the moment a guest asks for it, so the QR code,
/// the text and the email all carry the session's own gallery page. The page's address is known
/// from the session code before anything is uploaded, so the QR slip can show it at once.
/// </summary>
public sealed class R2PhotoHost
{
	/// <summary>Photos never change under their key; the manifest and pages may, so they are cached for a minute.</summary>
	private const string Immutable = "public, max-age=31536000, immutable";
	private const string Brief = "public, max-age=60";

	private readonly ICloudStorage _storage;
	private readonly string _publicBaseUrl;
	private readonly Func<string?> _sessionCode;
	private readonly string _profileName;
	private readonly MicrositeSettings _microsite;
	private readonly string _linkPattern;
	private readonly bool _enabled;
	private readonly Func<IReadOnlyList<byte[]>>? _photos;

	/// <param name="sessionCode">The code the session is filed under; a fresh one is made when it gives none.</param>
	/// <param name="enabled">Whether cloud sharing is switched on; when off nothing is put online.</param>
	/// <param name="photos">The session's single photos to put beside the output, or null to leave them off.</param>
	public R2PhotoHost(ICloudStorage storage, string publicBaseUrl, Func<string?> sessionCode, string profileName,
		MicrositeSettings microsite, string linkPattern, bool enabled, Func<IReadOnlyList<byte[]>>? photos)
	{
		_storage = storage ?? throw new ArgumentNullException(nameof(storage));
		_publicBaseUrl = (publicBaseUrl ?? "").Trim().TrimEnd('/');
		_sessionCode = sessionCode ?? throw new ArgumentNullException(nameof(sessionCode));
		_profileName = profileName ?? "";
		_microsite = microsite ?? new MicrositeSettings();
		_linkPattern = linkPattern ?? "";
		_enabled = enabled;
		_photos = photos;
	}

	/// <summary>Uploads the output and hands back the gallery page, with the file itself for an email thumbnail.</summary>
	public async Task<PhotoLink> ForAsync(byte[] imageData, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(imageData);
		string code = CodeForNow();
		string mediaKey = await UploadAsync(code, imageData, PhotoLinks.LooksLikeGif(imageData), ct);
		// A video can be linked to but not shown in an img tag, so it gets no media URL.
		string? media = MediaFormat.IsMp4(imageData) ? null : CloudPaths.PublicUrl(_publicBaseUrl, mediaKey);
		return new PhotoLink(GuestLink(code), media, false, IsGalleryPage: true);
	}

	/// <summary>
	/// The QR slip's publish: reports the gallery link through <paramref name="ready"/> before the
	/// upload starts, then uploads and returns the same link.
	/// </summary>
	public async Task<string> PublishForQrAsync(byte[] imageData, bool animated, Action<string> ready, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(imageData);
		string code = CodeForNow();
		string link = GuestLink(code);
		ready?.Invoke(link);
		await UploadAsync(code, imageData, animated, ct);
		return link;
	}

	private string CodeForNow()
	{
		if (!_enabled)
			throw new InvalidOperationException("Cloud sharing is switched off for this booth.");
		return _sessionCode() is { Length: > 0 } code ? code : SessionCode.Generate();
	}

	private string GuestLink(string code) =>
		CloudPaths.GuestLink(_publicBaseUrl, code, _linkPattern)
		?? throw new InvalidOperationException("The cloud has no public address to link to.");

	/// <summary>
	/// The output, the single photos, the manifest, the gallery page and, under a link pattern,
	/// the short link's redirect page. Returns the output's key.
	/// </summary>
	private async Task<string> UploadAsync(string code, byte[] data, bool animated, CancellationToken ct)
	{
		MediaKind kind = MediaFormat.IsMp4(data) ? MediaKind.Mp4 : animated ? MediaKind.Gif : MediaKind.Jpeg;
		string mediaKey = kind switch
		{
			MediaKind.Mp4 => CloudPaths.Video(code),
			MediaKind.Gif => CloudPaths.Animation(code),
			_ => CloudPaths.Strip(code),
		};
		var files = new List<string> { mediaKey };
		await _storage.PutAsync(mediaKey, data, MediaFormat.ContentType(kind), Immutable, ct);

		IReadOnlyList<byte[]> photos = _photos?.Invoke() ?? [];
		for (int i = 0; i < photos.Count; i++)
		{
			// Numbered from one, as the session upload numbers them.
			string key = CloudPaths.Photo(code, i + 1);
			await _storage.PutAsync(key, photos[i], "image/jpeg", Immutable, ct);
			files.Add(key);
		}

		// A session already uploaded keeps everything its manifest lists; this send adds to it.
		SessionManifest? earlier = await EarlierManifestAsync(code, ct);
		var manifest = earlier is null
			? new SessionManifest
			{
				Code = code,
				WhenUtc = DateTime.UtcNow,
				Profile = _profileName,
				Photos = photos.Count,
				Files = files,
			}
			: earlier with { Photos = Math.Max(earlier.Photos, photos.Count), Files = [.. earlier.Files.Union(files)] };
		await _storage.PutAsync(CloudPaths.Manifest(code), Encoding.UTF8.GetBytes(CloudJson.Serialize(manifest)),
			"application/json", Brief, ct);
		await _storage.PutAsync(CloudPaths.GalleryPage(code),
			Encoding.UTF8.GetBytes(GalleryPage.Build(manifest, _profileName, _microsite)), "text/html; charset=utf-8", Brief, ct);

		// The short link is a small page that sends the guest on to the gallery's own address.
		if (CloudPaths.ShortLinkKey(_linkPattern, code) is { } shortKey
			&& CloudPaths.GuestLink(_publicBaseUrl, code) is { } gallery)
			await _storage.PutAsync(shortKey, Encoding.UTF8.GetBytes(CloudPaths.RedirectPage(gallery)),
				"text/html; charset=utf-8", Brief, ct);
		return mediaKey;
	}

	/// <summary>The manifest the session already has in the bucket, or null when it has none or it does not read.</summary>
	private async Task<SessionManifest?> EarlierManifestAsync(string code, CancellationToken ct)
	{
		byte[]? json = await _storage.GetAsync(CloudPaths.Manifest(code), ct);
		if (json is null) return null;
		try
		{
			return System.Text.Json.JsonSerializer.Deserialize<SessionManifest>(json, CloudJson.Options);
		}
		catch (System.Text.Json.JsonException)
		{
			return null;
		}
	}
}
