namespace GalnoRel.App.Editor;

using GalnoRel.Core.Models;

/// <summary>
/// What the action editor says about each <see cref="ActionType"/> and <see cref="ActionGroup"/>, and
/// which choices belong under which header.
/// </summary>
internal static class ActionCatalog
{
	/// <summary>
	/// The action types the editor offers for a step currently set to <paramref name="current"/>, as
	/// <see cref="ActionOrder"/> lists them.
	/// </summary>
	public static IEnumerable<ActionType> Choices(ActionType current)
		=> ActionOrder.Choices(current);
	/// <summary>The dropdown's header text for one group.</summary>
	public static string NameOf(ActionGroup? group) => group switch
	{
		ActionGroup.MoveAround => "Move around",
		ActionGroup.Payment => "Payment",
		ActionGroup.GuestChoices => "Guest's choices",
		ActionGroup.Camera => "Camera",
		ActionGroup.Sound => "Sound",
		ActionGroup.SessionRecording => "Session recording",
		ActionGroup.PrintAndSend => "Print & send",
		_ => "Other"
	};

	/// <summary>The words for one type, the way the editor lists it.</summary>
	public static string NameOf(ActionType type) => type switch
	{
		ActionType.GoToScreen => "Go to a screen",
		ActionType.AskForDiscountCode => "Ask for a discount code",
		ActionType.BeginPaymentSession => "Ask for payment",
		ActionType.ConfirmVend => "Charge the card now",
		ActionType.CloseSession => "Close the payment session",
		ActionType.SelectFilter => "Pick a filter",
		ActionType.SelectStripDesign => "Pick a print design",
		ActionType.StartCountdown => "Start the countdown",
		ActionType.TriggerCapture => "Take the photo",
		ActionType.TriggerPrint => "Print",
		ActionType.TriggerDelivery => "Send the photos",
		ActionType.ReturnToIdle => "End session / flow",
		ActionType.ChoosePrintCount => "Ask how many prints",
		ActionType.ShowOverlay => "Show an asset overlay",
		ActionType.Wait => "Wait",
		ActionType.SelectCaptureMode => "Pick photos, GIF, boomerang or video",
		ActionType.SelectAiFilter => "Pick an AI filter",
		ActionType.WaitForAi => "Wait for the AI photos",
		ActionType.RetakePhotos => "Retake photos",
		ActionType.AskForNumber => "Ask for a number",
		ActionType.AskToConfirm => "Ask the guest to confirm",
		ActionType.SubmitForm => "Submit the form",
		ActionType.SaveValue => "Save a value",
		ActionType.SetPrintAmount => "Set print amount",
		ActionType.PlaySound => "Play a sound",
		ActionType.StopSound => "Stop the sound",
		ActionType.RecordAudio => "Record audio",
		ActionType.StopAudioRecording => "Stop recording audio",
		ActionType.StartRecording => "Start session recording",
		ActionType.StopRecording => "Stop session recording",
		ActionType.UploadSessionVideo => "Upload session video to cloud",
		ActionType.If => "If",
		ActionType.OtherwiseIf => "Otherwise if",
		ActionType.Otherwise => "Otherwise",
		ActionType.EndIf => "End of If",
		_ => type.ToString()
	};

	/// <summary>One symbol per type-group, placed before its name in the picker.</summary>
	public static string IconOf(ActionGroup? group) => char.ConvertFromUtf32(group switch
	{
		ActionGroup.MoveAround => 0xE72A,
		ActionGroup.Payment => 0xE8C7,
		ActionGroup.GuestChoices => 0xE815,
		ActionGroup.Camera => 0xE722,
		ActionGroup.Sound => 0xE767,
		ActionGroup.SessionRecording => 0xE7C8,
		ActionGroup.PrintAndSend => 0xE749,
		_ => 0xE713
	});

	/// <summary>The symbol for one action type.</summary>
	public static string IconOf(ActionType type) => IconOf(ActionOrder.GroupOf(type));

	/// <summary>One sentence on what a button with this action does.</summary>
	public static string HelpFor(ActionType type) => type switch
	{
		ActionType.GoToScreen => "Moves the guest to another screen.",
		ActionType.AskForDiscountCode => "Pops the keyboard for a discount code from the Payment page. A valid code is kept for the visit and taken off a payment that accepts codes from this screen. An invalid code stops the button here.",
		ActionType.BeginPaymentSession => "Arms the card reader and waits for a tap. Where the guest goes next is set under \"After a payment\", shown here when this action is chosen.",
		ActionType.ConfirmVend => "Charges the approved card now instead of when the session ends.",
		ActionType.CloseSession => "Tells the reader the session is over. Usually paired with \"End session / flow\".",
		ActionType.SelectFilter => "Applies one of the looks checked under Filters to every photo in this session.",
		ActionType.SelectStripDesign => "Prints this session with one of the designs saved under Photo Strip.",
		ActionType.StartCountdown => "Counts down on this screen, using the settings under Session.",
		ActionType.TriggerCapture => "Takes the shot, or the burst, when the countdown ends.",
		ActionType.TriggerPrint => "Sends the session to the default printer, or the one this button names. Skipped on a digital-only session.",
		ActionType.TriggerDelivery => "Sends the photos by the channel chosen below. The booth asks for the phone number or email first.",
		ActionType.ReturnToIdle => "Ends the session and goes back to the beginning of the flow.",
		ActionType.ChoosePrintCount => "Shows a plus/minus panel for how many prints, then prints that many.",
		ActionType.ShowOverlay =>
			"Swaps to one of this screen's asset overlays without leaving the screen, like the pressed look " +
			"of a choice.",
		ActionType.Wait => "Pauses before the next action on this button, up to 60 seconds. Without it, " +
								"\"show asset overlay 1, show asset overlay 2\" only ever shows the second.",
		ActionType.SelectCaptureMode => "Decides whether this session takes photos, a GIF, a boomerang or a video.",
		ActionType.SelectAiFilter => "Sends every photo this session to the AI with a filter made under Filters / AI. Works alongside a regular filter.",
		ActionType.WaitForAi => "Holds this screen until every photo is back from the AI, or the time limit under AI Setup runs out. Point this screen's \"Moves on by itself\" at the next step.",
		ActionType.RetakePhotos => "Throws away the chosen photos so they can be taken again, each back in its own slot. Follow it with \"Go to a screen\" to the capture screen.",
		ActionType.SubmitForm => "Finishes the form on this screen from a button you drew. Check \"Let a button on the screen submit it\" under the form. An unanswered question stops the button here and says which one.",
		ActionType.SaveValue => "Saves a value under a name until the visit ends, like prints = 4 or price = 8.00. A payment can be priced from it, \"Set print amount\" can print that many, and any text can show it as {prints}.",
		ActionType.SetPrintAmount => "Sets how many prints the next Print makes, from a number or a saved value. Prints nothing itself, so put a Print after it.",
		ActionType.PlaySound => "Plays a sound file through the speaker chosen under Sound. Looped, it repeats until a Stop the sound step, another Play a sound, or the end of the visit. Nothing waits for it.",
		ActionType.StopSound => "Stops the sound that is playing.",
		ActionType.RecordAudio => "Records the microphone chosen under Sound for a set time, or until a Stop recording audio step or the end of the visit. Saved as audio.wav with the session's photos. Up to 10 minutes.",
		ActionType.StopAudioRecording => "Stops the audio recording and keeps it.",
		ActionType.StartRecording => "Starts a video of the guests that runs across screens until a Stop, the limit under Session Recording, or the end of the visit. One recording per visit, and nothing is sent until an upload or a send says so.",
		ActionType.StopRecording => "Stops the visit's recording and keeps it. An upload or a send afterwards gives it to the guest.",
		ActionType.UploadSessionVideo => "Puts the session video on the guest's cloud page beside their photos. Put it on the screen an approved payment goes to, not on the same button as \"Ask for payment\", which runs before the card is tapped.",
		ActionType.AskForNumber => "Shows a plus/minus number picker and keeps the guest's answer. Set what it means below. Canceling stops the rest of the button.",
		ActionType.AskToConfirm => "A pop-up with a question and Yes / No, such as \"Print 2 strips?\". Yes carries on; No, or no answer in time, stops the rest of the steps. It looks like the booth's other pop-ups (Look and feel).",
		_ => ""
	};
}
