namespace GalnoRel.Core.Licensing;

/// <summary>
/// Decides whether the app should refuse a token because its own files were altered.
/// Kept pure so the rule is testable: no UI, no file system, no Authenticode call.
/// </summary>
/// <remarks>
/// This catches the cheap patch: someone replaces one DLL and leaves the rest alone.
/// It cannot catch a careful patch, and it is not trying to. The real protection is
/// that activation is signed by a key this code does not hold.
/// </remarks>
public static class IntegrityGate
{
    /// <summary>
    /// True only on evidence: the entry executable carries a valid signature
    /// and at least one module carries a signature that failed.
    /// Any other status of the entry executable never counts.
    /// </summary>
    public static bool IsCompromised(
        SignatureStatus entryExecutable, IEnumerable<SignatureStatus> modules)
    {
        // A null list throws. An empty list counts as no evidence and returns false.
        ArgumentNullException.ThrowIfNull(modules);
        // If the entry executable is unsigned or could not be verified, module signatures prove
        // nothing about tampering, so the answer is false whatever they say.
        if (entryExecutable != SignatureStatus.Valid) return false;
        return modules.Any(s => s == SignatureStatus.Tampered);
    }
}
