namespace GalnoRel.Camera;

/// <summary>
/// IAMVideoProcAmp's property numbers for the picture controls offered. The values are the
/// interface's own and must not change.
/// </summary>
internal enum VideoProcAmpProperty
{
    Brightness = 0,
    Contrast = 1,
    Hue = 2,
    Saturation = 3,
    Sharpness = 4,
    Gamma = 5,
    WhiteBalance = 7,
    BacklightCompensation = 8,
    Gain = 9,
}
