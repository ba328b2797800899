/*
 * Reports readiness as a flag plus an optional message: Ready has no message, while NotReady pairs
 * a false flag with the given text.
 */
namespace GalnoRel.Core.Abstractions;

using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

public readonly record struct DeviceReadiness(bool IsReady, string? Message)
{
    public static DeviceReadiness Ready { get; } = new(true, null);

    public static DeviceReadiness NotReady(string message) => new(false, message);
}
