/*
 * Names three results of an idle gate: run now, held, or already waiting.
 */
namespace GalnoRel.Core.Cloud;

public enum IdleGate { RunNow, Held, AlreadyWaiting }
