using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace GalnoRel.App.Updates;

/// <summary>
/// Starts a downloaded GalnoRel installer with no questions for the guest to answer: Windows
/// Installer with only its progress bar, no restart of the PC, and a log beside the download.
/// The installer itself closes and reopens the booth.
/// </summary>
public static class UnattendedInstaller
{
    /// <summary>
    /// Starts msiexec on <paramref name="msiPath"/>. False, with the reason in
    /// <paramref name="problem"/>, when the file is missing or Windows would not start it.
    /// </summary>
    /// <param name="letWindowsAskForAdmin">
    /// True lets Windows put up its administrator prompt, for an attendant at the booth. False
    /// starts it as the booth runs, for a restart asked from afar where nobody could answer.
    /// </param>
    public static bool TryLaunch(string msiPath, out string problem, bool letWindowsAskForAdmin)
    {
        if (string.IsNullOrWhiteSpace(msiPath) || !File.Exists(msiPath))
        {
            problem = "The installer file is not there any more. Download the update again.";
            return false;
        }

        var log = Path.ChangeExtension(msiPath, ".install.log");
        var start = new ProcessStartInfo("msiexec.exe")
        {
            UseShellExecute = letWindowsAskForAdmin,
            Arguments = $"/i \"{msiPath}\" /passive /norestart /l*v \"{log}\"",
        };
        if (letWindowsAskForAdmin) start.Verb = "runas";

        try
        {
            if (Process.Start(start) is null)
            {
                problem = "Windows did not start the installer.";
                return false;
            }
        }
        catch (Win32Exception ex)
        {
            // 1223: the administrator prompt was turned down.
            problem = ex.NativeErrorCode == 1223
                ? "The administrator prompt was closed, so nothing was installed."
                : ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            problem = ex.Message;
            return false;
        }

        problem = "";
        return true;
    }
}
