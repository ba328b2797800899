using System.Collections.Generic;

namespace GalnoRel.Core.Abstractions;

/// <summary>One named value a lens control can be set to.</summary>
public readonly record struct CameraControlOption(int Value, string Label);

/// <summary>One manual control the lens offers, the range its value sits inside, and the value it rests at.</summary>
/// <param name="Id">Stable, so saved settings keep mapping back to the control and to its automatic mode.</param>
/// <param name="Options">Empty unless the control names its choices; empty means a range.</param>
public sealed record CameraControl(string Id, string Name, string Detail, CameraControlGroup Group,
    int Minimum, int Maximum, int Step, int Default, bool SupportsAuto,
    IReadOnlyList<CameraControlOption>? Options = null)
{
    /// <summary>
    /// True only when Options holds at least one entry; a null list and an empty one both mean a
    /// Minimum-to-Maximum range.
    /// </summary>
    public bool IsChoice => Options is { Count: > 0 };
}

/// <summary>What a control reads back as, and whether it is in its own automatic mode.</summary>
public readonly record struct CameraControlReading(int Value, bool Auto);
