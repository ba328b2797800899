using System.Management;

namespace GalnoRel.Payment;

/// <summary>
/// One serial port, with what Windows knows about it.
/// </summary>
public sealed record SerialPortInfo(string Port, string Description)
{
    /// <summary>"COM7".</summary>
    public string Port { get; init; } = Port;

    /// <summary>"USB Serial Port", or null if Windows does not know.</summary>
    public string Description { get; init; } = Description;

    /// <summary>What to show on a screen: "COM7 - USB Serial Port", or just "COM7".</summary>
    public string Describe() => string.IsNullOrWhiteSpace(Description) ? Port : $"{Port} - {Description}";
}

/// <summary>
/// The computer's serial ports – built-in ones and USB adapters – so the Studio can offer them in the
/// port box instead of asking.
/// </summary>
public static class SerialPorts
{
    /// <summary>The port names that exist, e.g. COM1, COM2, COM7.</summary>
    public static IReadOnlyList<string> Names()
    {
        try
        {
            // Names differing only in case count as one, and the ordinal sort puts "COM10" before
            // "COM2".
            return System.IO.Ports.SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception)
        {
            // Any failure gives an empty list, so callers see no ports rather than an exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>The port names, each with Windows' own description of it.</summary>
    public static IReadOnlyList<SerialPortInfo> All()
    {
        string[] names;
        try { names = System.IO.Ports.SerialPort.GetPortNames(); } catch (Exception) { return Array.Empty<SerialPortInfo>(); }
        // A failed description query only leaves descriptions out; the names still come.
        var described = Descriptions();

        return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new SerialPortInfo(name, described.GetValueOrDefault(name))).ToList();
    }

    /// <summary>Each port's friendly name from Windows.</summary>
    /// <remarks>
    /// SerialPort.GetPortNames only gives the names. The port's own Device Manager name –
    /// "Standard Serial over Bluetooth link (COM4)", "USB Serial Port (COM7)" – says what each one is.
    /// </remarks>
    private static Dictionary<string, string> Descriptions()
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The WQL filter only narrows the search; the parsing below still checks what the last
            // parentheses hold.
            using var ports = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var entity in ports.Get().Cast<ManagementBaseObject>())
            {
                string? name = entity["Name"] as string;
                if (name is null) continue;
                // The last parentheses are used, so "USB Serial Port (COM7)" gives key "COM7" and
                // description "USB Serial Port". If two entries name the same port, the later one
                // wins.
                int open = name.LastIndexOf('(');
                int close = name.LastIndexOf(')');
                if (open < 0 || close <= open) continue;
                string port = name[(open + 1)..close].Trim();
                if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) found[port] = name[..open].Trim();
            }
        }
        catch (Exception)
        {
            // No Management assembly (or no rights); the ports still come, without their descriptions.
        }
        return found;
    }
}
