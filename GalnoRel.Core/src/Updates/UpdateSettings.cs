using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Updates;

/// <summary>One version that was installed, and when.</summary>
public sealed record InstalledVersion( string Version, DateTime WhenUtc );

/// <summary>The booth's update preferences, kept in a small JSON file with its other local data.</summary>
public sealed class UpdateSettings
{
	public const string FileName = "updates.json";

	public const string DefaultServiceUrl = "https://license-worker.example/update/check";

	/// <summary>How many installed versions the history keeps.</summary>
	private const int MaxHistory = 50;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		WriteIndented = true,
	};

	/// <summary>"stable" or "beta".</summary>
	public string Channel { get; set; } = "stable";

	public bool AutomaticChecks { get; set; } = true;

	public bool CheckOnLaunch { get; set; } = true;

	public bool DownloadInBackground { get; set; } = true;

	public int CheckIntervalHours { get; set; } = 24;

	public bool AllowMetered { get; set; }

	public string ServiceUrl { get; set; } = DefaultServiceUrl;

	/// <summary>The version the owner chose to skip, or an empty string.</summary>
	public string SkippedVersion { get; set; } = "";

	public DateTime? LastCheckUtc { get; set; }

	/// <summary>No reminder before this time.</summary>
	public DateTime? RemindAfterUtc { get; set; }

	/// <summary>Installed versions, newest first.</summary>
	public List<InstalledVersion> History { get; set; } = [];

	/// <summary>
	/// Derived from Channel and left out of the file, so the saved settings hold only Channel.
	/// </summary>
	[JsonIgnore]
	public bool WantsBeta => string.Equals( Channel, "beta", StringComparison.OrdinalIgnoreCase );

	/// <summary>True when the service address is an absolute HTTPS address.</summary>
	[JsonIgnore]
	public bool HasService =>
		!string.IsNullOrWhiteSpace( ServiceUrl )
		&& Uri.TryCreate( ServiceUrl.Trim(), UriKind.Absolute, out var uri )
		&& uri.Scheme == Uri.UriSchemeHttps;

	/// <summary>Lets tests put the settings file somewhere else.</summary>
	public static string? RootOverride { get; set; }

	/// <summary>
	/// Every read and write goes through this path, so setting RootOverride moves both.
	/// </summary>
	public static string FilePath => Path.Combine(
		RootOverride ?? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "GalnoRel" ),
		FileName );

	/// <summary>True when automatic checks are on and the last check is at least one interval old.</summary>
	public bool ShouldCheck( DateTime nowUtc )
	{
		if ( !AutomaticChecks || !HasService )
		{
			return false;
		}

		// A booth that has never checked is always due. The interval is at least one hour, so 0 or
		// a negative value acts as 1. A check at 10:00 with 24 hours is next due at 10:00 the next
		// day.
		return LastCheckUtc is not DateTime last
			|| nowUtc - last >= TimeSpan.FromHours( Math.Max( 1, CheckIntervalHours ) );
	}

	public bool ShouldCheckOnLaunch() => AutomaticChecks && CheckOnLaunch && HasService;

	/// <summary>
	/// An empty SkippedVersion matches nothing, not even an empty version.
	/// </summary>
	public bool IsSkipped( string version ) =>
		SkippedVersion.Length > 0 && string.Equals( SkippedVersion, version, StringComparison.OrdinalIgnoreCase );

	/// <summary>
	/// The comparison is strict, so the booth stops being snoozed at the exact RemindAfterUtc
	/// moment.
	/// </summary>
	public bool IsSnoozed( DateTime nowUtc ) => RemindAfterUtc is DateTime after && nowUtc < after;

	public void RecordCheck( DateTime nowUtc ) => LastCheckUtc = nowUtc;

	/// <summary>
	/// Hours below 1 become 1, so a reminder is always put off by at least an hour.
	/// </summary>
	public void RemindLater( DateTime nowUtc, int hours = 24 ) =>
		RemindAfterUtc = nowUtc.AddHours( Math.Max( 1, hours ) );

	public void Skip( string version )
	{
		SkippedVersion = version;
		// Skipping also clears the snooze, so a later version is not held back by an old reminder.
		RemindAfterUtc = null;
	}

	public void RecordInstalled( string version, DateTime nowUtc )
	{
		// Inserted at the front so History stays newest first. The trim below therefore drops the
		// oldest entries. With 51 entries, the one at index 50 goes.
		History.Insert( 0, new InstalledVersion( version, nowUtc ) );

		if ( History.Count > MaxHistory )
		{
			History.RemoveRange( MaxHistory, History.Count - MaxHistory );
		}

		// Installing clears skip and snooze so they do not carry over to the next offer.
		SkippedVersion = "";
		RemindAfterUtc = null;
	}

	/// <summary>Reads the settings file. A missing or damaged file gives the defaults.</summary>
	public static UpdateSettings Load()
	{
		// Any read or parse error falls through to the defaults. A file holding JSON null also
		// gives the defaults.
		try
		{
			if ( File.Exists( FilePath ) )
			{
				var loaded = JsonSerializer.Deserialize<UpdateSettings>( File.ReadAllText( FilePath ), JsonOptions );

				if ( loaded is not null )
				{
					return loaded;
				}
			}
		}
		catch ( Exception )
		{
		}

		return new UpdateSettings();
	}

	/// <summary>Writes the settings file and ignores any failure.</summary>
	public void SaveQuietly()
	{
		try
		{
			// Creates the settings folder on first save.
			Directory.CreateDirectory( Path.GetDirectoryName( FilePath )! );
			File.WriteAllText( FilePath, JsonSerializer.Serialize( this, JsonOptions ) );
		}
		catch ( Exception )
		{
		}
	}
}
