/*
 * Carries the outcome of a send as a success flag plus a message.
 */
namespace GalnoRel.Delivery.Ntfy;

public readonly record struct NtfySendResult(bool Ok, string Message);
