/*
 * Handles commands from the monitor page and from paired phones, and records what each one did.
 * PollRemoteCommandsAsync fetches a batch from the cloud and runs the commands in order through
 * RunRemoteCommandAsync. RunPhoneCommandAsync first checks the phone's permissions and its
 * free-session pool. It then runs the command under a booth-wide gate, either through
 * _phones.Apply or through the same remote path. Both paths log the result, send a cloud note and
 * store the outcome in _cloud.LastCommand, which the next push reports.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using GalnoRel.Ai;
using GalnoRel.App.Kiosk;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Payment;
using GalnoRel.Printing;

namespace GalnoRel.App;

public partial class MainWindow : Window
{
    // ---[ remote commands ]----------------------------------------------------

    /// <summary>Fetches the commands sent from the monitor page and runs them in order.</summary>
    private async Task<(bool ok, bool more)> PollRemoteCommandsAsync()
    {
        ApplyPendingRemoteChanges(false);
        _swappedThisCheck = false;
        // While a profile switch is in progress nothing is fetched, and the caller gets (true,
        // true), the same result as after a successful restart.
        if (_switchingProfile)
        {
            return (true, true);
        }
        IReadOnlyList<RemoteCommand> commands;
        try
        {
            commands = await _cloud.PollRemoteAsync();
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "RemoteCommands");
            // If the fetch fails, no command runs and the result is (false, false).
            return (false, false);
        }

        foreach (var command in commands)
        {
            (bool ok, string message) done;
            try
            {
                done = await RunRemoteCommandAsync(command);
            }
            catch (Exception ex)
            {
                App.LogHandled(ex, $"RemoteCommand {command.Command}");
                // A command that throws does not stop the loop; its exception message becomes the
                // reported result.
                done = (false, $"Failed: {ex.Message}");
            }
            _eventLogger.Log(_profile.Id, "RemoteCommand", $"{command.Command}: {done.message}");

            _cloud.Note(done.ok ? "info" : "fault", $"From the monitor page: {done.message}");

            // Let the server know each one lands - or why it did not - the next time we push.
            _cloud.LastCommand = new(command.Id, command.Command, done.ok, done.message, DateTime.UtcNow);

            // After a successful restart, or once a command has started a profile switch, the rest
            // of the batch is left unrun.
            if ((command.Command == "restart" && done.ok) || _switchingProfile)
            {
                return (true, true);
            }
        }

        // ok is true whenever the batch held any command, so an empty poll gives (false, false).
        return (commands.Count > 0, false);
    }

    /// <summary>Runs one command sent by a paired phone.</summary>
    private async Task RunPhoneCommandAsync(PairedPhone phone, RemoteCommand command)
    {
        (bool ok, string message) done;

        // One command in flight at a time, booth-wide - or a single tap can win the monthly credit twice.
        await _commandGate.WaitAsync();
        try
        {
            try
            {
                ApplyPendingRemoteChanges(false);
                // The pool is looked up only for commands that count as free; the stored phone
                // record is used, or the passed-in phone if its Id is not found.
                string? bank = GalnoRel.Core.Cloud.PhoneLink.CountsFree(phone, command.Command)
                    ? GalnoRel.Core.Cloud.PhoneLink.FreePool(
                        _phones.Settings.Phones.FirstOrDefault(p => p.Id == phone.Id) ?? phone, DateTime.UtcNow, TimeZoneInfo.Local)
                    : null;
                // Permission is checked first, then an empty free pool; phone-only commands go to
                // _phones.Apply and all others to RunRemoteCommandAsync.
                done = GalnoRel.Core.Cloud.PhoneLink.Allows(phone, command.Command)
                    ? GalnoRel.Core.Cloud.PhoneLink.CountsFree(phone, command.Command) && bank is null
                        ? (false, $"{phone.Name} has no free sessions left.")
                        : GalnoRel.Core.Cloud.PhoneLink.PhoneCommands.Contains(command.Command)
                            ? _phones.Apply(command, phone)
                            : await RunRemoteCommandAsync(command)
                    : (false, $"Not allowed for {phone.Name}.");

                // The free session is charged only on success, so a failed command costs nothing.
                if (done.ok && bank is not null)
                {
                    _phones.RecordFree(phone.Id, bank);
                }
                // The or combines the patterns, so this is done.ok and any one of the four
                // commands.
                bool sealsChanged = done.ok && command.Command is "seal-key" or "delete-guests" or "grant" or "revoke";
                if (sealsChanged)
                {
                    _monitorFilesDue = true;
                }

                // Routine commands push no notice.
                if (done.ok && command.Command is not ("refresh" or "phone-alerts" or "seal-key"))
                {
                    _phones.Push("changes", $"{_cloud.BoothName}: {phone.Name}", done.message, phone.Id);
                }
            }
            catch (Exception ex)
            {
                App.LogHandled(ex, $"PhoneCommand {command.Command}");
                done = (false, $"Failed: {ex.Message}");
            }
        }
        finally
        {
            _commandGate.Release();
        }

        // Refresh results are neither logged nor noted, but they are still stored as LastCommand
        // below.
        if (command.Command != "refresh")
        {
            _eventLogger.Log(_profile.Id, "RemoteCommand", $"{command.Command} from {phone.Name}: {done.message}");

            _cloud.Note(done.ok ? "info" : "fault", $"From {phone.Name}: {done.message}");
        }
        _cloud.LastCommand = new(command.Id, command.Command, done.ok, done.message, DateTime.UtcNow);

        // A successful restart skips the status push.
        if (command.Command == "restart" && done.ok)
        {
            return;
        }

        // A command acted on - let that phone see it straight away.
        PushStatusNow(6);
    }
}
