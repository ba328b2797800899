using System.IO;
using System.Management;
using GalnoRel.Core.Licensing;
using Microsoft.Win32;

namespace GalnoRel.App;

/// <summary>
/// Reads the three hardware values the licence fingerprint is made of: the motherboard UUID
/// (WMI), Windows' MachineGuid (registry) and the serial of the system volume (WMI). Each is
/// read on its own; one that can't be read, or a placeholder a board maker left in, is blank,
/// and the fingerprint marks it missing.
/// </summary>
public sealed class MachineIdentityReader : IMachineIdentityReader
{
    private readonly Func<string?> _motherboard;
    private readonly Func<string?> _machineGuid;
    private readonly Func<string?> _volumeSerial;

    public MachineIdentityReader() : this(ReadMotherboardUuid, ReadMachineGuid, ReadVolumeSerial)
    {
    }

    internal MachineIdentityReader(Func<string?> motherboard, Func<string?> machineGuid, Func<string?> volumeSerial)
    {
        _motherboard = motherboard;
        _machineGuid = machineGuid;
        _volumeSerial = volumeSerial;
    }

    public MachineIdentity Read() =>
        new(Board(Guarded(_motherboard)), Guarded(_machineGuid), Guarded(_volumeSerial));

    private static string? Guarded(Func<string?> read)
    {
        try
        {
            var value = read()?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception)
        {
            // WMI or the registry refused, or this is not Windows: the part is missing.
            return null;
        }
    }

    /// <summary>
    /// A UUID of all zeros or all Fs is what boards without one report; many machines would
    /// share it, so it counts as missing.
    /// </summary>
    private static string? Board(string? uuid) =>
        uuid is null || uuid.Replace("-", "").All(c => c == '0') ||
        uuid.Replace("-", "").All(c => c is 'F' or 'f')
            ? null
            : uuid;

    private static string? ReadMotherboardUuid() =>
        WmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");

    private static string? ReadMachineGuid() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;

    private static string? ReadVolumeSerial()
    {
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        return string.IsNullOrEmpty(drive)
            ? null
            : WmiValue($"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = '{drive}'", "VolumeSerialNumber");
    }

    private static string? WmiValue(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        foreach (var item in searcher.Get())
            using (item)
                return item[property]?.ToString();
        return null;
    }
}
