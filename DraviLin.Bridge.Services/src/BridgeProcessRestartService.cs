using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Starts this Bridge again after a pairing; the new process waits for the old one to end before it
/// takes the runtime lease.
/// </summary>
public sealed class BridgeProcessRestartService
{
    internal const string AfterPairingPrefix = "--after-pairing=";
    private static readonly TimeSpan PreviousInstanceWait = TimeSpan.FromSeconds(30);

    private readonly ILogger<BridgeProcessRestartService> _logger;

    public BridgeProcessRestartService(ILogger<BridgeProcessRestartService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal void RestartAfterPairing(bool minimized)
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The Bridge executable path is unknown.");
        var startInfo = new ProcessStartInfo { FileName = executable, UseShellExecute = false };
        startInfo.ArgumentList.Add(AfterPairingPrefix + Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        if (minimized)
        {
            startInfo.ArgumentList.Add("--minimized");
        }

        _logger.LogInformation("The Bridge restarts after its pairing.");
        using (Process.Start(startInfo))
        {
        }
    }

    /// <summary>Waits up to 30 s for the process named by --after-pairing to end; returns at once without it.</summary>
    internal static async Task WaitForPreviousPairingInstanceAsync(IReadOnlyCollection<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var value = arguments.LastOrDefault(argument => argument?.StartsWith(AfterPairingPrefix, StringComparison.Ordinal) == true);
        if (value is null
            || !int.TryParse(value.AsSpan(AfterPairingPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var processId)
            || processId == Environment.ProcessId)
        {
            return;
        }

        try
        {
            using var previous = Process.GetProcessById(processId);
            using var wait = new CancellationTokenSource(PreviousInstanceWait);
            await previous.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            // Already gone, or still running after the wait: the runtime lease decides.
        }
    }
}
