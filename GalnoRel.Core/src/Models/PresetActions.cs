/*
 * Declares seven action groups, thirty-six action types and thirteen flow-check comparisons, with
 * both ActionType and CheckOp ending in Unsupported.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

public enum ActionGroup
{
    MoveAround, Payment, GuestChoices, Camera, Sound, SessionRecording, PrintAndSend
}

public enum ActionType
{
    /// <summary>
    /// Members are numbered by position from zero, so adding one mid-list changes the number of
    /// every later action.
    /// </summary>
    GoToScreen, BeginPaymentSession, ConfirmVend, CloseSession, SelectFilter, SelectStripDesign,
    StartCountdown, TriggerCapture, TriggerPrint, TriggerDelivery, ReturnToIdle, ChoosePrintCount,
    ShowOverlay, SelectCaptureMode, SelectAiFilter, WaitForAi, RetakePhotos, AskForNumber,
    SubmitForm, Wait, SaveValue, SetPrintAmount, StartRecording, StopRecording, UploadSessionVideo,
    PlaySound, StopSound, RecordAudio, StopAudioRecording, AskForDiscountCode, If, OtherwiseIf,
    Otherwise, EndIf, AskToConfirm, Unsupported
}

/// <summary>The comparisons a flow check can make.</summary>
public enum CheckOp
{
    Is, IsNot, AtLeast, AtMost, Between, IsOneOf, Contains, IsSet, IsNotSet,
    /// <summary>
    /// Counting from Is at zero, Unsupported has the value 12.
    /// </summary>
    Before, After, EveryNth, Unsupported
}
