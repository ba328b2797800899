namespace GalnoRel.Core.Licensing;

/// <summary>Reads this machine's fingerprint.</summary>
public interface IMachineIdentityReader
{
    MachineIdentity Read();
}

/// <summary>
/// Trial is the default value; member order fixes each numeric value.
/// </summary>
public enum LicenseStatus { Trial, Licensed, Grace, Expired, Revoked }

public enum SignatureStatus { Valid, Unsigned, Tampered, Unknown }
