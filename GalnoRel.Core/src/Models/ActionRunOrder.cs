namespace GalnoRel.Core.Models;

/// <summary>
/// The order a reaction's steps run in, and the test for when they do not.
///
/// <para>What a reaction does is what the guest sees, so the order IS the
/// behaviour: leave "Go to a screen" in the middle and the rest of the steps
/// still run, then the person is carried on. Printing an answer is the one that
/// reads clearest — put the move first and the print runs where the guest can't
/// see it, or after they've pressed again.</para>
///
/// <para>A saved profile is never changed by this: an out-of-order reaction and
/// one arranged another way are each one a person may have chosen, so the editor
/// shows the problem and leaves the choice with them. What this offers, instead,
/// is the order as it would be saved from scratch.</para>
/// </summary>
public static class ActionRunOrder
{
    // The order is a step TYPE: what a step does is the same wherever it sits.
    // A number decides it; nothing else does. Adding a step is one line here and
    // its position is set for everyone.
    private static int Stage(ActionType type) => type switch
    {
        ActionType.SubmitForm => 10,
        ActionType.SaveValue => 15,
        ActionType.SelectCaptureMode => 20,
        ActionType.SelectFilter => 21,
        ActionType.SelectAiFilter => 22,
        ActionType.SelectStripDesign => 23,
        // A guest is ASKED before anything of theirs is taken.
        ActionType.AskForNumber => 24,
        ActionType.SetPrintAmount => 25,
        ActionType.ShowOverlay => 30,
        // A code goes in AFTER the overlay moves, because an overlay with input
        // controls in it covers a box that is already on the screen.
        ActionType.AskForDiscountCode => 39,
        ActionType.BeginPaymentSession => 40,
        ActionType.ConfirmVend => 41,
        ActionType.StartRecording => 45,
        ActionType.StartCountdown => 50,
        ActionType.TriggerCapture => 51,
        ActionType.RetakePhotos => 52,
        ActionType.WaitForAi => 60,
        // A recording runs while the session is taken, and stops once the photos
        // are parked — so it wraps the capture and closes just before delivery.
        ActionType.StopRecording => 69,
        ActionType.StopAudioRecording => 69,
        ActionType.ChoosePrintCount => 70,
        ActionType.TriggerPrint => 71,
        ActionType.TriggerDelivery => 72,
        ActionType.UploadSessionVideo => 73,
        ActionType.CloseSession => 90,
        ActionType.GoToScreen => 91,
        ActionType.ReturnToIdle => 92,
        // Any other step sits in the middle, with the overlay.
        _ => 30,
    };

    /// <summary>
    /// Each rule says Before must come earlier than After inside one run. Every Before here has a
    /// lower Stage than its After, so a run sorted by Recommended breaks none of them. A new rule
    /// whose stages run the other way would flag the recommended order itself. Rules are checked in
    /// this order, which is the order Problems reports them in.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        // SUBMIT BEFORE YOU MOVE ON.
        new(ActionType.SubmitForm, ActionType.GoToScreen,
            "Submit the form before moving on, or a blank answer cannot stop the move."),
        // Likewise for a choice: one SET by a reaction has to be made before the
        // guest is moved on, or it is chosen for the screen they have already reached.
        new(ActionType.SelectAiFilter, ActionType.GoToScreen,
            "Pick the AI look before moving on, or it lands on a screen the guest has already reached."),
        new(ActionType.SelectFilter, ActionType.GoToScreen,
            "Pick the filter before moving on, or it is chosen after the guest has left this screen."),
        new(ActionType.SelectStripDesign, ActionType.GoToScreen,
            "Pick the print design before moving on, or it is chosen after the guest has left this screen."),
        new(ActionType.SelectCaptureMode, ActionType.GoToScreen,
            "Pick photos, GIF or boomerang before moving on, or the session is captured as the default kind."),
        // First, because the price is worked out when payment is asked for.
        new(ActionType.AskForDiscountCode, ActionType.BeginPaymentSession,
            "Ask for the discount code before asking for payment, or the price is worked out without it."),
        new(ActionType.AskForDiscountCode, ActionType.GoToScreen,
            "Ask for the discount code before moving on, or the guest is asked from the next screen."),
        new(ActionType.AskForNumber, ActionType.GoToScreen,
            "Ask for the number before moving on, or the guest is asked from the next screen."),
        // A saved value is read by what runs next, so it is saved before that
        // runs: a price reads it when the payment session begins, and a print
        // amount reads it when the print begins. A value saved after those read
        // nothing and the next step works on the wrong number.
        new(ActionType.SaveValue, ActionType.GoToScreen,
            "Save the value before moving on, or a price or print amount on the next screen finds nothing saved."),
        new(ActionType.SetPrintAmount, ActionType.GoToScreen,
            "Set the print amount before moving on, or the next screen prints the usual number."),
        new(ActionType.TriggerPrint, ActionType.GoToScreen,
            "Print before moving on, or the print is sent from the next screen."),
        new(ActionType.TriggerDelivery, ActionType.GoToScreen,
            "Send the photos before moving on, or the guest is asked for their number on the next screen."),
        // After the session has gone, there are no files to send and no strip
        // left to print: the button does nothing, which is worse than no button.
        new(ActionType.TriggerDelivery, ActionType.ReturnToIdle,
            "Send the photos before ending the session, or there is nothing left to send."),
        new(ActionType.TriggerPrint, ActionType.ReturnToIdle,
            "Print before ending the session, or there is nothing left to print."),
        // A payment session left open is closed with the visit, not left for a timeout.
        new(ActionType.CloseSession, ActionType.ReturnToIdle,
            "Close the payment session before going back to the start, or the reader is left armed."),
        // Leave the screen before recording and the video starts on the next screen.
        new(ActionType.StartRecording, ActionType.GoToScreen,
            "Start the recording before moving on, or the video starts after the next screen."),
        // Upload before leaving or restarting.
        new(ActionType.UploadSessionVideo, ActionType.GoToScreen,
            "Upload the session video before moving on, or it is uploaded after the next screen has run."),
        new(ActionType.UploadSessionVideo, ActionType.ReturnToIdle,
            "Upload the session video before ending the session, or there is nothing left to upload."),

        // The AI look is chosen before the package goes out, or the AI gets a
        // session whose photos have already been removed and renders nothing.
        new(ActionType.SelectAiFilter, ActionType.TriggerCapture,
            "Pick the AI look before the photo is taken, or the AI gets a session whose photos have already gone."),
        // A filter is applied as each photo is taken, so the look is chosen
        // before the capture or the first frames are shot plain and cannot be
        // given a filter once they are on the booth.
        new(ActionType.SelectFilter, ActionType.TriggerCapture,
            "Pick the filter before the photo is taken, because it is applied as each shot is captured."),
        new(ActionType.SelectCaptureMode, ActionType.TriggerCapture,
            "Pick photos, GIF or boomerang before the shutter, or the session is captured as the default kind."),
        new(ActionType.SelectStripDesign, ActionType.TriggerCapture,
            "Pick the print design before the photos are taken, so the session is built with it."),
        new(ActionType.BeginPaymentSession, ActionType.TriggerCapture,
            "Ask for payment before taking the photo, not after it."),
        new(ActionType.StartCountdown, ActionType.TriggerCapture,
            "Start the countdown before taking the photo, or the guest is counted down after the shutter."),
        new(ActionType.StartRecording, ActionType.TriggerCapture,
            "Start the recording before the photo is taken, or the video misses the moment."),

        // The wait needs a look picked and photos taken before it.
        new(ActionType.SelectAiFilter, ActionType.WaitForAi,
            "Pick the AI look before waiting for it, or the wait passes straight through."),
        new(ActionType.TriggerCapture, ActionType.WaitForAi,
            "Take the photos before waiting for the AI to finish with them."),

        // The renders only exist after the wait.
        new(ActionType.WaitForAi, ActionType.TriggerPrint,
            "Wait for the AI photos before printing, or the plain photo prints."),
        new(ActionType.WaitForAi, ActionType.TriggerDelivery,
            "Wait for the AI photos before sending, or the guest is sent the plain photo."),
        // Both set an amount the next print spends, so each has to be answered
        // before the print is queued or that print uses the booth default.
        new(ActionType.AskForNumber, ActionType.TriggerPrint,
            "Ask how many before printing, or one copy comes out and the answer is unused."),
        new(ActionType.SetPrintAmount, ActionType.TriggerPrint,
            "Set the print amount before printing, or the usual number prints."),

        new(ActionType.SaveValue, ActionType.SetPrintAmount,
            "Save the value before setting the print amount from it, or there is nothing to read."),
        new(ActionType.SaveValue, ActionType.BeginPaymentSession,
            "Save the value before asking for payment, or a price worked out from it finds nothing saved."),
        // A typed number is what a price is worked out from, so it is saved before
        // the payment session that reads it.
        new(ActionType.AskForNumber, ActionType.BeginPaymentSession,
            "Ask for the number before asking for payment, or a price worked out from the answer finds nothing."),
        new(ActionType.AskForNumber, ActionType.SetPrintAmount,
            "Ask for the number before setting the print amount from it, or there is nothing to read."),
        // A submitted answer is saved before the price is worked out from it.
        new(ActionType.SubmitForm, ActionType.BeginPaymentSession,
            "Submit the form before asking for payment, or a price worked out from an answer finds nothing."),
        new(ActionType.BeginPaymentSession, ActionType.ConfirmVend,
            "Start a payment session before charging the card."),
        new(ActionType.TriggerCapture, ActionType.TriggerPrint,
            "Take the photos before printing them."),
        new(ActionType.TriggerCapture, ActionType.TriggerDelivery,
            "Take the photos before sending them."),
    ];

    /// <summary>The ordering rules, as words, so the booth's own checker reuses
    /// them rather than listing the same pairs a second time.</summary>
    public static IReadOnlyList<Rule> AllRules => Rules;

    /// <summary>
    /// Because is also what Problems removes repeats by, so two rules with the same sentence are
    /// reported once.
    /// </summary>
    public sealed record Rule(ActionType Before, ActionType After, string Because);

    /// <summary>A one-line reminder of how a reaction's actions are ordered.</summary>
    public const string Tip = "Actions run top to bottom. Put what the guest chose first, then what the booth does with it, and leave \"Go to a screen\" until last.";

    /// <summary>
    /// The actions in the order they would be saved: each If or screen kept whole
    /// and in order, with the steps it does run between them in the right order.
    /// </summary>
    public static IReadOnlyList<BoothAction> Recommended(
        IEnumerable<BoothAction> actions)
    {
        // A null list throws.
        ArgumentNullException.ThrowIfNull(actions);
        var ordered = new List<BoothAction>();
        var run = new List<BoothAction>();

        foreach (var action in actions)
        {
            // Markers are never moved. They split the list into runs, so sorting never carries a
            // step across an If, Otherwise or End If.
            if (!StepBlocks.IsMarker(action.Type))
            {
                run.Add(action);
                continue;
            }

            // The steps gathered since the last marker are sorted and written out before the
            // marker, which then keeps its own place.
            ordered.AddRange(SortRun(run));
            run.Clear();
            ordered.Add(action);
        }

        // The steps after the last marker, or the whole list when there are no markers, are sorted
        // here. An empty input gives an empty list.
        ordered.AddRange(SortRun(run));
        return ordered;
    }

    private static IReadOnlyList<BoothAction> SortRun(IEnumerable<BoothAction> actions)
    {
        // A wait belongs with the step it waits on, so the step is placed and the
        // wait goes with it.
        var steps = new List<(BoothAction Step, List<BoothAction> Pauses)>();
        // Waits that come before any step. They stay at the front, ahead of every sorted step.
        var lead = new List<BoothAction>();
        foreach (var action in actions)
        {
            // A Wait is not placed by its own stage. It travels with the step it follows, or stays
            // at the front when it comes first.
            if (action.Type != ActionType.Wait)
            {
                steps.Add((action, []));
            }
            else if (steps.Count == 0)
            {
                // Nothing to pause for yet: it stays where it is rather than
                // joining whatever happens to be placed after it.
                lead.Add(action);
            }
            else
            {
                // A wait joins the step just before it in the input, not after sorting, and
                // consecutive waits all join that one step in order. For example, [GoToScreen,
                // Wait, SubmitForm] becomes SubmitForm, GoToScreen, Wait.
                steps[^1].Pauses.Add(action);
            }
        }

        var ordered = new List<BoothAction>(lead);
        // OrderBy is stable, so steps of equal stage keep the order they were given in.
        // StopRecording and StopAudioRecording (both 69) stay as placed, and so does any type
        // without its own number, which shares 30 with ShowOverlay.
        foreach (var (step, pauses) in steps.OrderBy(step => Stage(step.Step.Type)))
        {
            ordered.Add(step);
            ordered.AddRange(pauses);
        }

        return ordered;
    }

    /// <summary>
    /// Whether the actions are already in the saved order, so a chain that is in
    /// order is never rewritten at all.
    /// </summary>
    public static bool IsInOrder(IReadOnlyList<BoothAction> actions)
        => Problems(actions).Count == 0;

    /// <summary>
    /// The rules the actions break, as one sentence each, in a stable order.
    ///
    /// <para>Steps are checked within each run between If, Otherwise and End If
    /// markers, so a step in one branch is never compared with a step in another.</para>
    /// </summary>
    public static IReadOnlyList<string> Problems(IReadOnlyList<BoothAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        var problems = new List<string>();
        var run = new List<BoothAction>();

        // The End If added at the end closes the last run, so it goes through the same check as
        // every run that ends at a marker.
        foreach (var action in actions.Append(new BoothAction { Type = ActionType.EndIf }))
        {
            if (!StepBlocks.IsMarker(action.Type))
            {
                run.Add(action);
                continue;
            }

            // Each run between markers is checked on its own.
            foreach (var rule in Rules)
            {
                // IndexOf finds only the first step of each type. In [GoToScreen, SubmitForm,
                // GoToScreen] the first GoToScreen (0) sits before SubmitForm (1), so the submit
                // rule is broken even though a later GoToScreen follows it.
                int before = IndexOf(run, rule.Before);
                int after = IndexOf(run, rule.After);
                // A rule applies only when both types appear in the run. The Contains check keeps
                // one sentence per rule when the same rule is broken in several branches.
                if (before >= 0 && after >= 0 && after < before && !problems.Contains(rule.Because))
                    problems.Add(rule.Because);
            }

            // The next run starts empty after each marker.
            run.Clear();
        }

        return problems;
    }

    /// <summary>
    /// Whether a run of actions treats a count-down as a way of taking a photo:
    /// it starts a count-down and then takes nothing of its own.
    /// </summary>
    public static bool CountsDownWithoutCapturing(IReadOnlyList<BoothAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // Only the first countdown in the whole list is looked at, across any If branches. A
        // capture before it does not count, and a list with no countdown returns false.
        int countdown = IndexOf(actions, ActionType.StartCountdown);
        if (countdown < 0)
            return false;

        // Any capture after the countdown, at any distance, counts as taking a photo.
        for (int i = countdown + 1; i < actions.Count; i++)
        {
            if (actions[i].Type == ActionType.TriggerCapture)
                return false;
        }

        return true;
    }

    /// <summary>The note key a chain's "counts down without taking" note is
    /// dismissed with, so it stays for the chains that still need it.</summary>
    public const string CountdownNoticePrefix = "countdown-no-capture:";

    /// <summary>The chain key the on-screen "on open" reaction is kept under.</summary>
    public const string ChainKeyOnEnter = "on-enter";

    /// <summary>The chain key a form-submit reaction is kept under.</summary>
    public const string ChainKeyFormSubmit = "form-submit";

    /// <summary>The chain key a button's reaction is kept under. The hotspot id
    /// is what ties the button to it.</summary>
    public static string ChainKeyForButton(string hotspotId)
        => "button:" + hotspotId;

    /// <summary>
    /// For example, a button with hotspot "abc" gives the key "countdown-no-capture:button:abc".
    /// </summary>
    public static string CountdownNoticeKey(string chainKey)
        => CountdownNoticePrefix + chainKey;

    /// <summary>
    /// Linear scan, returning the first match or -1 when the type is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<BoothAction> actions, ActionType type)
    {
        for (int i = 0; i < actions.Count; i++)
            if (actions[i].Type == type)
                return i;
        return -1;
    }
}
