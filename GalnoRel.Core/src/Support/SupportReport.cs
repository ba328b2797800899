namespace GalnoRel.Core.Support;

/// <summary>
/// One support request with the time it was made.
///
/// Nothing here touches the network.
/// </summary>
public sealed class SupportReport
{
	/// <summary>Owner-facing wording, in the order the kinds are shown in the form.</summary>
	public static string NameOf( SupportReportKind kind ) => kind switch
	{
		SupportReportKind.Bug => "Bug report",

		SupportReportKind.Feature => "Feature recommendation",

		SupportReportKind.Question => "Question",

		_ => "Other",
	};

	/// <summary>A subject line that says what kind of email this is before anyone opens it.</summary>
	public string Subject => "GalnoRel " + NameOf( Kind ).ToLowerInvariant() + ": " + FirstLine;

	/// <summary>True when the value is one e-mail address, nothing more, nothing less.</summary>
	public static bool LooksLikeAnEmailAddress( string? value )
	{
		var text = ( value ?? "" ).Trim();

		// Whitespace anywhere, including between two addresses, rejects the value.
		if ( text.Length == 0 || text.Any( char.IsWhiteSpace ) )
		{
			return false;
		}

		// Exactly one '@' is required. "a@b@c" splits into three parts and falls back to empty
		// parts, so it fails.
		var (name, domain) = text.Split( '@' ) is [var n, var d]
			? ( n, d )
			: ( "", "" );

		if ( name.Length == 0 )
		{
			return false;
		}

		var labels = domain.Split( '.' );

		return labels.Length >= 2 && labels.All( l => l.Length > 0 );
	}

	/// <summary>The kinds in the order the form offers them.</summary>
	public static IReadOnlyList<SupportReportKind> AllKinds { get; } =
	[
		SupportReportKind.Bug,

		SupportReportKind.Feature,

		SupportReportKind.Question,

		SupportReportKind.Other,
	];

	public SupportReportKind Kind { get; set; }

	/// <summary>What happened, or what the booth should do.</summary>
	public string Message { get; set; } = "";

	/// <summary>The optional address the owner can reply to. May be empty.</summary>
	public string ReplyTo { get; set; } = "";

	/// <summary>The lines of the diagnostic block at the end of the body.</summary>
	public IReadOnlyList<SupportFact> Diagnostics { get; set; } = Array.Empty<SupportFact>();

	/// <summary>
	/// The local time the report was created. Stored against the report rather than guessed at
	/// the far end, because the computer that knows when something happened is the one that
	/// produced it.
	/// </summary>
	public DateTime WhenLocal { get; set; } = DateTime.Now;

	private string FirstLine
	{
		get
		{
			// A lone carriage return becomes a space, so "a\rb" stays one line "a b". Blank lines
			// are skipped to find the first text.
			var line = ( Message ?? "" )
				.Replace( '\r', ' ' )
				.Split( '\n' )
				.Select( l => l.Trim() )
				.FirstOrDefault( l => l.Length > 0 ) ?? "(no message)";

			// A line over 60 characters is cut to 60 and trailing spaces are dropped before the
			// "...". A 75-character line becomes 60 characters or fewer plus "...".
			return line.Length > 60 ? line[..60].TrimEnd() + "..." : line;
		}
	}

	/// <summary>The body of the email, exactly as it will be opened in the user's mail programme.</summary>
	public string ToPlainText()
	{
		var text = new System.Text.StringBuilder();

		text.AppendLine( $"GalnoRel {NameOf( Kind )}" );
		// The pattern uses the current culture, so day and month names follow the booth's language
		// settings.
		text.AppendLine( WhenLocal.ToString( "dddd, MMMM d, yyyy, h:mm tt" ) );
		text.AppendLine();

		text.AppendLine( string.IsNullOrWhiteSpace( Message ) ? "(no message)" : Message.Trim() );
		text.AppendLine();

		// ReplyTo is written as given. It is not checked against LooksLikeAnEmailAddress here.
		text.AppendLine( "Reply to: " + ( string.IsNullOrWhiteSpace( ReplyTo ) ? "(not given)" : ReplyTo.Trim() ) );
		text.AppendLine();

		text.AppendLine( "---- What this booth reported ----" );

		// With no diagnostics, the header still appears with nothing under it.
		foreach ( var fact in Diagnostics )
		{
			text.AppendLine( $"{fact.Name}: {fact.Value}" );
		}

		return text.ToString();
	}
}

/// <summary>One line of the diagnostic block.</summary>
public sealed record SupportFact( string Name, string Value );
