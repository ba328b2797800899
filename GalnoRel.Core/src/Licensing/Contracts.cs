/*
 * Licensing contracts: a reader for this machine's identity and the possible signature-check
 * outcomes.
 */
namespace GalnoRel.Core.Licensing;

/// <summary>Reads this machine's fingerprint.</summary>
public interface IMachineIdentityReader
{
    MachineIdentity Read();
}

public enum SignatureStatus { Valid, Unsigned, Tampered, Unknown }
