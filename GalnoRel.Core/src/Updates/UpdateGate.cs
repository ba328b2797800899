namespace GalnoRel.Core.Updates;

/// <summary>What the booth is doing at the moment an update could be offered.</summary>
public readonly record struct BoothMoment( bool SessionInProgress, bool EventRunning, bool MeteredConnection );

/// <summary>Whether an update may be offered, and if not, why.</summary>
public readonly record struct UpdateDecision( bool Allowed, string Reason )
{
	public static UpdateDecision Yes { get; } = new( true, "" );

	public static UpdateDecision No( string reason ) => new( false, reason );
}

/// <summary>
/// Whether a found update may actually be handed to the booth right now.
///
/// This is a pure function of what is passed in because the two decisions that matter - that an
/// update never lands on a guest, and that an update never lands on a metered connection without
/// asking - are exactly the decisions a test should be able to pin.
/// </summary>
public static class UpdateGate
{
	/// <summary>
	/// The order matters. Usability, guest, event and metered checks all come before Mandatory, so
	/// even a mandatory update waits for them. Skip and snooze come after it.
	/// </summary>
	public static UpdateDecision CanOffer(
		AvailableUpdate? update,
		UpdateSettings settings,
		BoothMoment moment,
		DateTime nowUtc )
	{
		ArgumentNullException.ThrowIfNull( settings );

		if ( update is null )
		{
			return UpdateDecision.No( "There is no update to offer." );
		}

		// An advertisement that cannot be verified is treated as nothing-to-offer, not as a
		// problem to surface. A broken update manifest must never disturb the machine that
		// is actually serving a paying guest.
		if ( !update.IsUsable )
		{
			return UpdateDecision.No( "The update that came back was not complete enough to trust, so it was ignored." );
		}

		// A session in progress blocks every update, mandatory ones included.
		if ( moment.SessionInProgress )
		{
			return UpdateDecision.No( "A guest is using the booth." );
		}

		if ( moment.EventRunning )
		{
			return UpdateDecision.No( "A booked event is running. Updates wait until it is over." );
		}

		// A metered connection blocks only while the owner has not allowed metered downloads.
		if ( moment.MeteredConnection && !settings.AllowMetered )
		{
			return UpdateDecision.No( "This connection is metered, and downloading updates over metered connections is switched off." );
		}

		// Mandatory overrides skip and snooze because a security fix that can be waved away
		// is not a fix.
		if ( update.Mandatory )
		{
			// This is reached only after every guest, event and metered check has passed.
			return UpdateDecision.Yes;
		}

		if ( settings.IsSkipped( update.Version ) )
		{
			return UpdateDecision.No( $"Version {update.Version} was skipped." );
		}

		// Snooze is checked after skip. Both refuse, so the order only changes which reason is
		// shown.
		if ( settings.IsSnoozed( nowUtc ) )
		{
			return UpdateDecision.No( "The reminder was put off until later." );
		}

		return UpdateDecision.Yes;
	}
}
