/*
 * Runs the console side of moving the desktop Bridge onto the machine service. Run refuses a named
 * non-Production environment, reads an optional --setup path, then blocks on FollowAsync, which
 * connects to the desktop Bridge's switch pipe, sends "switch.run" and polls "switch.status" every
 * second until a final state. That final state chooses both the dialog icon and the exit code,
 * while a failed connection maps to exit code 5. RetireMarkerWhenServiceIsGone stands apart: it
 * renames the desktop marker file once the service query reports the default state. With --silent
 * no dialog is shown.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The console's end of <c>--switch-to-service</c>: connect to the desktop Bridge, start, and translate what it says
/// into an exit code and a dialog a person can read.
/// </summary>
internal static class BridgeServiceSwitchCommand
{
    /// <summary>
    /// Exit codes from Run: 0 done, 1 failed or any unknown state, 2 wrong environment (a literal
    /// in Run), 4 blocked, 5 no desktop Bridge answering.
    /// </summary>
    internal const int FailedExitCode = 1;
    internal const int BlockedExitCode = 4;
    internal const int NoDesktopBridgeExitCode = 5;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    internal static int Run(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // The flag may appear anywhere in the list; case is ignored.
        var silent = arguments.Contains("--silent", StringComparer.OrdinalIgnoreCase);
        var environment = BridgeRuntimeEnvironment.GetEnvironmentName()?.Trim();
        // A missing or whitespace-only environment name counts as production, so only an
        // explicitly named non-Production environment is refused.
        if (!string.IsNullOrEmpty(environment) && !string.Equals(environment, "Production", StringComparison.OrdinalIgnoreCase))
        {
            Show(silent, message: "Hizmete geçiş yalnızca canlı ortamda yapılır.", image: MessageBoxImage.Warning);
            return 2;
        }

        string? setupPath = null;
        // Stopping one short of the end keeps index + 1 valid, so a trailing --setup with no value
        // is ignored; if --setup repeats, the last one wins, resolved against the current working
        // directory.
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (string.Equals(arguments[index], "--setup", StringComparison.OrdinalIgnoreCase))
            {
                setupPath = Path.GetFullPath(arguments[index + 1]);
            }
        }

        BridgeControlSwitchStatus status;
        try
        {
            // Task.Run runs the async flow on the thread pool, so blocking on GetResult here does
            // not wait on a context its continuations need.
            status = Task.Run(() => FollowAsync(setupPath)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or BridgeControlProtocolException)
        {
            // No desktop Bridge answering means there is nobody to hand the switch to. Refuse, say why.
            Show(silent, "Masaüstü Bridge bu Windows oturumunda çalışmıyor. Bridge'i açın, eşitlemenin bitmesini bekleyin ve yeniden deneyin.", MessageBoxImage.Warning);
            return NoDesktopBridgeExitCode;
        }

        // A state such as "failed" falls to the default arm: error icon here and FailedExitCode
        // below.
        Show(silent, status.Message, status.State switch
        {
            "done" => MessageBoxImage.Information,
            "blocked" => MessageBoxImage.Warning,
            _ => MessageBoxImage.Error,
        });
        return status.State switch
        {
            "done" => 0,
            "blocked" => BlockedExitCode,
            _ => FailedExitCode,
        };
    }

    /// <summary>
    /// Renames the switch marker in the desktop data directory once the service is gone, so it is not acted on again.
    /// </summary>
    internal static void RetireMarkerWhenServiceIsGone()
    {
        // Best effort: any failure except OutOfMemoryException is swallowed and the marker stays
        // where it is.
        try
        {
            var environment = BridgeRuntimeEnvironment.GetEnvironmentName()?.Trim();
            if (!string.IsNullOrEmpty(environment) && !string.Equals(environment, "Production", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var current = BridgeRuntimeEnvironment.ResolveDefaultDataDirectory(BridgeHostMode.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Empty);
            var marker = Path.Combine(current, "MIGRATED-TO-SERVICE.json");
            // Renaming happens only when the marker exists and the service query returns the
            // enum's default value; any other state leaves it untouched.
            if (!File.Exists(marker) || BridgeWindowsServiceControl.QueryState("DraviLinBridge") != default)
            {
                return;
            }

            // The UTC timestamp, to the second, gives each retired marker its own name.
            File.Move(marker, Path.Combine(current, $"MIGRATED-TO-SERVICE.resumed-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssZ}.json"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private static async Task<BridgeControlSwitchStatus> FollowAsync(string? setupPath)
    {
        using var current = WindowsIdentity.GetCurrent();
        using var self = Process.GetCurrentProcess();

        // Passes the current user's SID and this process's session id as what the server is
        // expected to match, with a three-second limit; failures here reach Run's catch.
        await using var client = await BridgeControlClient.ConnectAsync(
            BridgeDesktopSwitchEndpoint.PipeNameFromEnvironment(),
            new BridgeControlServerExpectation(new[] { current.User! }, self.SessionId),
            BridgeRuntimeVersion.Value,
            "switch",
            null,
            NullLogger.Instance,
            CancellationToken.None,
            TimeSpan.FromSeconds(3)).ConfigureAwait(false);

        // Only this first request carries the setup path, which may be null; later polls just ask
        // for status.
        var status = await client.RequestAsync<BridgeControlSwitchStatus>("switch.run", new BridgeControlSwitchRunRequest(setupPath)).ConfigureAwait(false);

        // There is no overall time limit: the loop ends on a final state or on a dropped
        // connection.
        while (!BridgeControlSwitchStates.IsFinal(status.State))
        {
            await Task.Delay(PollInterval).ConfigureAwait(false);
            try
            {
                status = await client.RequestAsync<BridgeControlSwitchStatus>("switch.status").ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or TimeoutException)
            {
                // The pipe closes when the service commits and stops this process, so a dropped connection after a
                // committed switch is the success ending, not a failure. Checked rather than assumed.
                return BridgeMachineInstall.ReadStage() == BridgeMachineInstallStage.Committed
                    ? new BridgeControlSwitchStatus("done", "Bridge artık bu bilgisayarda Windows hizmeti olarak çalışıyor.")
                    : new BridgeControlSwitchStatus("failed", "Hizmete geçiş tamamlanmadı; masaüstü Bridge yeniden başladı.");
            }
        }

        return status;
    }

    private static void Show(bool silent, string message, MessageBoxImage image)
    {
        if (!silent)
        {
            MessageBox.Show(message, "DraviLin Bridge", MessageBoxButton.OK, image);
        }
    }
}
