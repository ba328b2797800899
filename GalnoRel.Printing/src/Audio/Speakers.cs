using NAudio.CoreAudioApi;

namespace GalnoRel.Printing.Audio;

/// <summary>The PC's speakers, as a sound may be played through.</summary>
public static class Speakers
{
    /// <summary>The names of the sound-playing devices plugged in now.</summary>
    public static IReadOnlyList<string> Names()
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => d.FriendlyName).ToList();
    }

    /// <summary>The speaker called <paramref name="name"/>; the default one when it is blank or unplugged.</summary>
    internal static MMDevice Find(string? name)
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(d => d.FriendlyName == name)
            ?? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }
}
