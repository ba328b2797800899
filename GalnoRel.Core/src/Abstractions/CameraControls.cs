namespace GalnoRel.Core.Abstractions;

public enum CameraControlGroup { Image, Exposure, Lens }

/// <summary>The adjustable properties of the booth's own camera, read and written by id.</summary>
public interface ICameraControls
{
    IReadOnlyList<CameraControl> AvailableControls();

    /// <summary>
    /// Nullable, so an id may give no reading.
    /// </summary>
    CameraControlReading? Read(string id);

    /// <summary>
    /// The bool reports whether the write was accepted.
    /// </summary>
    bool Write(string id, CameraControlReading reading);
}
