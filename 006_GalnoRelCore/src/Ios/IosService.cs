namespace GalnoRel.Core.Ios;

using System;

/// <summary>
/// One device paired to the account.
/// </summary>
/// <remarks>
/// <c>AppVersion</c> is the build running on it; <c>RunningVersion</c> is the version of
/// the profile it is showing.
/// </remarks>
public sealed record IosDeviceInfo(
    string DeviceId,
    string Name,
    string Model,
    string AppVersion,
    string Policy,
    string ProfileId,
    string ProfileName,
    int RunningVersion,
    DateTime PairedAt,
    DateTime LastSeenAt);

/// <summary>
/// A failed call to the device service, with the status it answered and whether the
/// caller has to sign in again or enter a code.
/// </summary>
public sealed class IosServiceException : Exception
{
    /// <summary>
    /// The defaults leave Status at 0 and both flags false.
    /// </summary>
    public IosServiceException(string message, int status = 0, bool signedOut = false, bool needsCode = false)
        : base(message)
    {
        Status = status;
        SignedOut = signedOut;
        NeedsCode = needsCode;
    }

    public int Status { get; }

    public bool SignedOut { get; }

    public bool NeedsCode { get; }
}
