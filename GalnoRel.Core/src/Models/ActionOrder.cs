using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Menu order of the flow actions, grouped into sections.
/// </summary>
public static class ActionOrder
{
  /// <summary>Section order of the action menu.</summary>
  public static readonly IReadOnlyList<(ActionGroup Group, IReadOnlyList<ActionType> Items)> Groups =
  [
    (ActionGroup.MoveAround, [
      ActionType.GoToScreen, ActionType.ShowOverlay, ActionType.Wait, ActionType.SubmitForm,
      ActionType.ReturnToIdle
    ]),
    (ActionGroup.Payment, [
      ActionType.AskForDiscountCode, ActionType.BeginPaymentSession, ActionType.ConfirmVend,
      ActionType.CloseSession
    ]),
    (ActionGroup.GuestChoices, [
      ActionType.SelectCaptureMode, ActionType.SelectFilter, ActionType.SelectAiFilter,
      ActionType.SelectStripDesign, ActionType.SaveValue, ActionType.AskToConfirm
    ]),
    (ActionGroup.Camera, [
      ActionType.StartCountdown, ActionType.TriggerCapture, ActionType.RetakePhotos
    ]),
    (ActionGroup.Sound, [
      ActionType.PlaySound, ActionType.StopSound, ActionType.RecordAudio, ActionType.StopAudioRecording
    ]),
    (ActionGroup.SessionRecording, [
      ActionType.StartRecording, ActionType.StopRecording, ActionType.UploadSessionVideo
    ]),
    (ActionGroup.PrintAndSend, [
      ActionType.WaitForAi, ActionType.AskForNumber, ActionType.SetPrintAmount,
      ActionType.TriggerPrint, ActionType.TriggerDelivery, ActionType.ChoosePrintCount
    ])
  ];

  /// <summary>Actions kept out of the menu unless they are the current
  /// value.</summary>
  private static readonly HashSet<ActionType> Retired = [ActionType.ChoosePrintCount];

  /// <summary>
  /// Returns the first group holding the type, or null for an action in no group.
  /// </summary>
  public static ActionGroup? GroupOf(ActionType type)
  {
    foreach ((ActionGroup group, IReadOnlyList<ActionType> items) in Groups)
      if (items.Contains(type)) return group;
    return null;
  }

  /// <summary>Flat list of every choosable action in menu order.</summary>
  public static IEnumerable<ActionType> Choices(ActionType current) =>
    GroupedChoices(current).SelectMany(g => g.Items);

  /// <summary>Every choosable action in menu order, split into its group
  /// sections; a null-group section holds actions not in Groups. Retired
  /// actions stay out of the menu unless they are the current value.</summary>
  public static IEnumerable<(ActionGroup? Group, IReadOnlyList<ActionType> Items)> GroupedChoices(ActionType current)
  {
    // Every grouped action is recorded, even retired or Unsupported ones, so none reappears in the
    // ungrouped section.
    var listed = new HashSet<ActionType>();
    foreach ((ActionGroup group, IReadOnlyList<ActionType> items) in Groups)
    {
      var section = new List<ActionType>();
      foreach (ActionType item in items)
      {
        listed.Add(item);
        // Unsupported is never offered. A retired action appears only when it is the current
        // value, so an existing step still shows its choice; e.g. ChoosePrintCount appears at the
        // end of PrintAndSend only then.
        if (item != ActionType.Unsupported && (!Retired.Contains(item) || item == current))
          section.Add(item);
      }
      // A group left empty by these filters is dropped rather than shown as a bare heading.
      if (section.Count > 0) yield return (group, section);
    }

    // Anything not listed stays reachable, minus Unsupported and markers.
    var rest = Enum.GetValues<ActionType>()
      .Where(t => t != ActionType.Unsupported && !StepBlocks.IsMarker(t) && !listed.Contains(t))
      .Where(t => !Retired.Contains(t) || t == current)
      .ToList();
    // The null-group section always comes last and only appears when some ungrouped action remains
    // after excluding Unsupported, markers and retired values.
    if (rest.Count > 0) yield return (null, rest);
  }
}
