using System.Net.Http.Json;
using System.Text.Json;

namespace GalnoRel.Core.Updates;

/// <summary>
/// Offers updates to a booth.
///
/// The request carries only what the service needs; it never includes the name, street address,
/// or e-mail the user typed into the licence form.
/// </summary>
public static class UpdateClient
{
	/// <summary>
	/// One shared client serves every check, and its 30-second timeout shows up as the timeout
	/// catch below.
	/// </summary>
	private static readonly HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds( CheckTimeoutSeconds ),
	};

	/// <summary>The installer is large, so a download gets far longer than a quick check.</summary>
	private static readonly HttpClient Downloader = new()
	{
		Timeout = TimeSpan.FromMinutes( DownloadTimeoutMinutes ),
	};

	/// <summary>
	/// Lets response property names match whatever letter case the service uses.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>The most memory set aside up front for a download.</summary>
	private const long MaxPreallocatedBytes = 128L * 1024 * 1024;

	/// <summary>The largest download accepted when the update does not state its size.</summary>
	private const long MaxUnsizedBytes = 512L * 1024 * 1024;

	/// <summary>How long an ordinary check may take before it is called off and ignored.</summary>
	public const int CheckTimeoutSeconds = 30;

	/// <summary>How long a download may take before it is abandoned.</summary>
	public const int DownloadTimeoutMinutes = 30;

	/// <summary>
	/// Asks the service whether a newer build exists.
	///
	/// Apart from missing settings, never throws. Anything that stops a definitive answer is
	/// returned as <see cref="UpdateCheckResult.Failed"/> so the caller can put a normal summary
	/// on the screen instead of a stack trace.
	/// </summary>
	public static async Task<UpdateCheckResult> CheckAsync(
		UpdateSettings settings,
		string currentVersion,
		string machineFingerprint,
		string licenceKey,
		CancellationToken ct = default )
	{
		ArgumentNullException.ThrowIfNull( settings );

		// HasService accepts only an absolute HTTPS address, so a plain HTTP address fails here
		// without sending a request.
		if ( !settings.HasService )
		{
			return UpdateCheckResult.Failed( "This copy has no update service address, so it cannot check." );
		}

		try
		{
			var request = new UpdateCheckRequest
			{
				Version = currentVersion,

				Channel = settings.WantsBeta ? "beta" : "stable",

				Machine = machineFingerprint ?? "",

				Key = licenceKey ?? "",
			};

			// Trimmed to match the address HasService checked.
			using var response = await Http.PostAsJsonAsync( settings.ServiceUrl.Trim(), request, ct ).ConfigureAwait( false );

			if ( !response.IsSuccessStatusCode )
			{
				return UpdateCheckResult.Failed( $"The update service answered with error {(int)response.StatusCode}." );
			}

			var body = await response.Content.ReadFromJsonAsync<UpdateCheckResponse>( JsonOptions, ct ).ConfigureAwait( false );

			// A JSON null body and a body without Update both mean there is nothing newer.
			var offered = body?.Update;

			if ( offered is null )
			{
				return UpdateCheckResult.UpToDate;
			}

			// A build that is no newer than this one is not an offer.
			return offered.IsUsable && offered.IsNewerThan( currentVersion )
				? UpdateCheckResult.Offering( offered )
				: UpdateCheckResult.UpToDate;
		}
		catch ( OperationCanceledException ) when ( ct.IsCancellationRequested )
		{
			return UpdateCheckResult.Failed( "The check was canceled." );
		}
		catch ( OperationCanceledException )
		{
			return UpdateCheckResult.Failed( "The update service did not answer in time." );
		}
		catch ( Exception e )
		{
			// Offline, DNS failure, TLS failure, a captive Wi-Fi page - all the same
			// outcome as far as the booth is concerned, and none of them should disturb
			// a guest standing there.
			return UpdateCheckResult.Failed( "Could not reach the update service: " + e.Message );
		}
	}

	/// <summary>
	/// Downloads an offered installer into memory, checks its size and signature, and only then
	/// writes it to <paramref name="destinationPath"/>.
	///
	/// Apart from a missing update, never throws. Every failure comes back as a
	/// <see cref="DownloadResult"/> with a problem that can be shown as it is.
	/// </summary>
	public static async Task<DownloadResult> DownloadAsync(
		AvailableUpdate update,
		string destinationPath,
		IProgress<double>? progress = null,
		CancellationToken ct = default )
	{
		ArgumentNullException.ThrowIfNull( update );

		if ( !update.IsUsable )
		{
			return DownloadResult.Failed( "That update is not complete enough to download." );
		}

		try
		{
			using var response = await Downloader.GetAsync( update.Url, HttpCompletionOption.ResponseHeadersRead, ct ).ConfigureAwait( false );

			if ( !response.IsSuccessStatusCode )
			{
				return DownloadResult.Failed( $"The download failed with error {(int)response.StatusCode}." );
			}

			// Content-Length comes before the announced size. If neither is known this is 0, so no
			// progress is reported.
			var expected = response.Content.Headers.ContentLength ?? update.SizeBytes;

			// The starting capacity is capped and the stream grows past it as needed. A 300 MB
			// installer starts at 128 MiB (134,217,728 bytes).
			using var buffer = new MemoryStream( (int)Math.Min( expected, MaxPreallocatedBytes ) );

			await using ( var stream = await response.Content.ReadAsStreamAsync( ct ).ConfigureAwait( false ) )
			{
				// Never read more than the update announced, so a bad server cannot fill the disk.
				var limit = update.SizeBytes > 0 ? update.SizeBytes : MaxUnsizedBytes;

				var chunk = new byte[81920];

				int read;

				while ( ( read = await stream.ReadAsync( chunk, ct ).ConfigureAwait( false ) ) > 0 )
				{
					// The check runs before the write, so the buffer never goes past the limit.
					// With a limit of 1000 and 990 held, a read of 20 stops the download.
					if ( buffer.Length + read > limit )
					{
						return DownloadResult.Failed( "The download is bigger than the update said it would be, so it was stopped. Nothing was installed." );
					}

					buffer.Write( chunk, 0, read );

					if ( expected > 0 )
					{
						// Capped at 1.0 because Content-Length can be smaller than what actually
						// arrives.
						progress?.Report( Math.Min( 1.0, (double)buffer.Length / expected ) );
					}
				}
			}

			var bytes = buffer.ToArray();

			// A longer body was already stopped in the loop, so this catches a short one.
			if ( update.SizeBytes > 0 && bytes.Length != update.SizeBytes )
			{
				return DownloadResult.Failed( "The download did not finish, so the file is not the size it should be. Try again." );
			}

			// Verification runs on the bytes in memory, so nothing unverified ever reaches
			// destinationPath.
			if ( !update.Verify( bytes ) )
			{
				return DownloadResult.Failed( "The downloaded installer failed its signature check and was thrown away. Nothing was installed. Download GalnoRel from the website instead, and tell support." );
			}

			Directory.CreateDirectory( Path.GetDirectoryName( destinationPath )! );

			await File.WriteAllBytesAsync( destinationPath, bytes, ct ).ConfigureAwait( false );

			// A non-empty path with an empty problem is what makes Ready true.
			return new DownloadResult( destinationPath, "" );
		}
		catch ( OperationCanceledException ) when ( ct.IsCancellationRequested )
		{
			return DownloadResult.Failed( "The download was canceled." );
		}
		catch ( OperationCanceledException )
		{
			return DownloadResult.Failed( "The download timed out." );
		}
		catch ( Exception e )
		{
			return DownloadResult.Failed( "The download failed: " + e.Message );
		}
	}

	/// <summary>What came back from an attempt to download an update.</summary>
	/// <param name="Path">The file that was written, or an empty string on failure.</param>
	/// <param name="Problem">Why there is no file, or an empty string when everything is fine.</param>
	public readonly record struct DownloadResult( string Path, string Problem )
	{
		/// <summary>True when a verified file is on disk at <see cref="Path"/>.</summary>
		public bool Ready => Problem.Length == 0 && Path.Length > 0;

		/// <summary>Nothing was written. <paramref name="problem"/> explains why.</summary>
		public static DownloadResult Failed( string problem ) => new( "", problem );
	}
}
