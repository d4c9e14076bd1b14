/*
 * Keeps a tray connected to a Bridge control pipe and turns that pipe into events for the tray.
 * RunAsync owns the connection loop: it publishes the live client in _client, reads status every
 * StatusInterval, and after a drop or failure reports why and tries again after the same pause.
 * RetryNow, called directly or by a status-changed event from the service, cuts either wait short
 * through the one-slot _wake semaphore. The request methods use whatever client _client holds at
 * that moment, so they throw IOException while no connection is up.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The tray's end of the control pipe: keeps a connection to the Bridge service, reads its status
/// on an interval and on each change, passes its events on, and sends the tray's requests. When the
/// service does not answer it says why, from the service's own state.
/// </summary>
internal sealed class BridgeTrayController
{
    /// <summary>
    /// Sets both the pace of status reads on a live connection and the pause before each reconnect
    /// attempt.
    /// </summary>
    internal static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by tray requests sent through RequestAsync; status reads in RefreshStatusAsync pass no
    /// timeout of their own.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly BridgeControlEndpoint _endpoint;
    private readonly ILogger _logger;
    /// <summary>
    /// The initial count is 0 and the maximum is 1. Any number of RetryNow calls between two waits
    /// collapse into one early wake, because a second Release throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Written by the RunAsync loop and read by request methods that may run on other threads. It
    /// is volatile so a reader sees the newest client or null, and it is null between connections.
    /// </summary>
    private volatile BridgeControlClient? _client;

    internal BridgeTrayController(BridgeControlEndpoint endpoint, ILogger logger)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Raised after every status read, together with the warnings that only this tray's Windows
    /// session can work out.
    /// </summary>
    internal event Action<BridgeControlStatus, IReadOnlyList<BridgeControlWarning>>? StatusChanged;

    /// <summary>
    /// Raised when a connect or a status read fails with one of the errors that RunAsync catches.
    /// </summary>
    internal event Action<BridgeTrayUnavailableReason>? Unavailable;

    /// <summary>No Bridge service is installed on this machine: the desktop Bridge takes over.</summary>
    internal event Action? ServiceMissing;

    internal event Action<BridgeControlNotificationEvent>? Notified;

    internal event Action<BridgeControlPrintJobEvent>? PrintJobChanged;

    /// <summary>Whether this tray talks to the machine service, not a development console.</summary>
    internal bool TalksToMachineService => _endpoint == BridgeControlEndpoint.WindowsService;

    /// <summary>Connects, reads status and follows events until <paramref name="cancellationToken"/> ends.</summary>
    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The client is disposed when each try block ends, so a dropped connection's
                // client is released before the reconnect pause.
                await using var client = await BridgeControlClient.ConnectAsync(
                    _endpoint.PipeName,
                    _endpoint.Expectation,
                    BridgeRuntimeVersion.Value,
                    BridgeControlClientRoles.Tray,
                    OnEvent,
                    _logger,
                    cancellationToken).ConfigureAwait(false);
                _client = client;
                // A completed client.Completion means the pipe closed. The loop then falls through
                // without reporting anything as unavailable and reconnects after the pause.
                while (!cancellationToken.IsCancellationRequested && !client.Completion.IsCompleted)
                {
                    await RefreshStatusAsync(client, cancellationToken).ConfigureAwait(false);
                    await WaitAsync(StatusInterval, client.Completion, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException
                                                  or BridgeControlProtocolException or BridgeControlRequestException or ObjectDisposedException)
            {
                // These errors reach the tray as an Unavailable reason instead of an exception,
                // and the outer loop keeps going.
                _logger.LogDebug(exception, "The tray could not reach the Bridge service.");
                ReportUnavailable(exception);
            }
            finally
            {
                // Cleared on every exit from the try block, after the client is disposed, so later
                // requests throw IOException instead of reaching a disposed client.
                _client = null;
            }

            try
            {
                // An infinite Task.Delay never completes on its own. This pause therefore ends
                // after StatusInterval, on RetryNow, or on cancellation, which WaitAsync turns
                // into OperationCanceledException.
                await WaitAsync(StatusInterval, Task.Delay(Timeout.Infinite, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Ends the current wait: the next status read or connect happens now.</summary>
    internal void RetryNow()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake is already pending.
        }
    }

    /// <summary>Starts the installed service; true once it runs.</summary>
    internal async Task<bool> StartServiceAsync(CancellationToken cancellationToken)
    {
        // The Windows service manager exists only on Windows, so elsewhere there is nothing to
        // start.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // Only a Running result counts as success; any other state returned after the timeout
            // yields false.
            return await BridgeWindowsServiceControl.StartAndWaitAsync(
                BridgeWindowsServiceDefinition.DefaultServiceName,
                BridgeWindowsServiceControl.ServiceStartTimeout,
                cancellationToken).ConfigureAwait(false) == BridgeWindowsServiceState.Running;
        }
        catch (Win32Exception exception)
        {
            _logger.LogWarning(exception, "The tray could not start the Bridge service.");
            return false;
        }
    }

    internal Task<BridgeControlActionResult> PairAsync(string pairingCode, CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.PairingPair, new BridgeControlPairRequest(pairingCode, string.Empty), cancellationToken);

    internal Task<BridgeControlPrinterList> ListPrintersAsync(CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlPrinterList>(BridgeControlMessageTypes.PrintersList, null, cancellationToken);

    /// <summary>
    /// A null printer name is sent as an empty string.
    /// </summary>
    internal Task<BridgeControlActionResult> TestPrintAsync(string? printerName, CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.PrintersTest, new BridgeControlTestPrintRequest(printerName ?? string.Empty), cancellationToken);

    internal Task<BridgeControlLogTail> ReadLogsAsync(int lines, CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlLogTail>(BridgeControlMessageTypes.LogsTail, new BridgeControlLogTailRequest(lines), cancellationToken);

    internal Task<BridgeControlActionResult> ReconnectAsync(CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.ConnectionReconnect, null, cancellationToken);

    internal Task<BridgeControlActionResult> RestartServiceAsync(CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.ServiceRestart, null, cancellationToken);

    internal Task<BridgeControlActionResult> DismissWarningAsync(string code, CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.WarningsDismiss, new BridgeControlWarningDismissRequest(code), cancellationToken);

    internal Task<BridgeControlActionResult> CheckForUpdatesAsync(CancellationToken cancellationToken) =>
        RequestAsync<BridgeControlActionResult>(BridgeControlMessageTypes.UpdatesCheck, null, cancellationToken);

    /// <summary>
    /// Runs an administrator's request through the elevated management step of this executable
    /// (Windows asks for consent) and waits for it.
    /// </summary>
    internal async Task RunAdministratorRequestAsync(string requestType, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestType);
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The Bridge executable path is unknown.");
        // Shell execution with the runas verb is what makes Windows show the elevation prompt;
        // Verb has no effect when UseShellExecute is false.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            Arguments = BridgeCommandLine.Join(["--service-manage", requestType]),
            UseShellExecute = true,
            Verb = "runas",
        }) ?? throw new InvalidOperationException("The management step did not start.");
        // Cancelling the token ends only this wait; the elevated process keeps running.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("The management step {Request} ended with {ExitCode}.", requestType, process.ExitCode);
    }

    private async Task<T> RequestAsync<T>(string type, object? payload, CancellationToken cancellationToken)
    {
        // The field is read once into a local, so a concurrent drop or reconnect cannot swap the
        // client between the check and the call.
        var client = _client ?? throw new IOException("The tray is not connected to the Bridge service.");
        return await client.RequestAsync<T>(type, payload, cancellationToken, RequestTimeout).ConfigureAwait(false);
    }

    private async Task RefreshStatusAsync(BridgeControlClient client, CancellationToken cancellationToken)
    {
        var status = await client.RequestAsync<BridgeControlStatus>(BridgeControlMessageTypes.StatusGet, null, cancellationToken).ConfigureAwait(false);
        // TrayWarnings lists local printers again on every refresh, so handlers get freshly
        // computed warnings each time.
        StatusChanged?.Invoke(status, TrayWarnings(status));
    }

    /// <summary>What only the tray's own Windows session can see: printers the service would not.</summary>
    private static IReadOnlyList<BridgeControlWarning> TrayWarnings(BridgeControlStatus status)
    {
        var warnings = new List<BridgeControlWarning>();
        var used = status.UsedPrinterNames ?? [];
        foreach (var printer in BridgePrinterInventory.List())
        {
            // For example, if the service reports "Kasa" as used and this session lists "kasa",
            // the case-insensitive match applies. A non-null reason from WhyServiceCannotSee then
            // adds one PrinterNotVisibleToService warning.
            if (used.Contains(printer.Name, StringComparer.OrdinalIgnoreCase)
                && BridgePrinterInventory.WhyServiceCannotSee(printer) is not null)
            {
                warnings.Add(new BridgeControlWarning(
                    BridgeControlWarningCodes.PrinterNotVisibleToService,
                    $"\"{printer.Name}\" yazıcısı yalnız bu Windows kullanıcısına kurulu; Bridge hizmeti onu göremez."));
            }
        }

        // This is flagged only when the service is paired; an unpaired service without a default
        // printer gives no warning.
        if (status.DefaultPrinterName is null && status.Paired)
        {
            warnings.Add(new BridgeControlWarning(
                BridgeControlWarningCodes.ServiceDefaultPrinterMissing,
                "Bridge hizmetinin varsayılan yazıcısı yok. Yazıcıyı tüm kullanıcılar için kurup varsayılan yapın."));
        }

        return warnings;
    }

    private void OnEvent(BridgeControlEnvelope controlEvent)
    {
        switch (controlEvent.Type)
        {
            // The loop is woken instead of reading a payload here, so a full status read through
            // RefreshStatusAsync happens at once. Event types not listed are ignored.
            case BridgeControlMessageTypes.StatusChanged:
                RetryNow();
                break;
            case BridgeControlMessageTypes.Notification:
                Notified?.Invoke(controlEvent.ReadPayload<BridgeControlNotificationEvent>());
                break;
            case BridgeControlMessageTypes.PrintJobChanged:
                PrintJobChanged?.Invoke(controlEvent.ReadPayload<BridgeControlPrintJobEvent>());
                break;
        }
    }

    private void ReportUnavailable(Exception exception)
    {
        // Access denial is reported as NotTrusted directly, without querying the service state.
        if (exception is UnauthorizedAccessException)
        {
            Unavailable?.Invoke(BridgeTrayUnavailableReason.NotTrusted);
            return;
        }

        var state = ReadServiceState();
        // For the machine endpoint, a missing service raises ServiceMissing first, and Unavailable
        // with NotInstalled still follows.
        if (state == BridgeWindowsServiceState.NotInstalled && TalksToMachineService)
        {
            ServiceMissing?.Invoke();
        }

        // A null state (console endpoint, non-Windows, or a failed query) and a Running service
        // both fall to NotAnswering.
        Unavailable?.Invoke(state switch
        {
            BridgeWindowsServiceState.NotInstalled => BridgeTrayUnavailableReason.NotInstalled,
            BridgeWindowsServiceState.Stopped => BridgeTrayUnavailableReason.Stopped,
            BridgeWindowsServiceState.StartPending => BridgeTrayUnavailableReason.Starting,
            BridgeWindowsServiceState.StopPending => BridgeTrayUnavailableReason.Stopping,
            _ => BridgeTrayUnavailableReason.NotAnswering,
        });
    }

    /// <summary>The service's state; a console Bridge, or a failed query, reads as running but silent.</summary>
    private BridgeWindowsServiceState? ReadServiceState()
    {
        if (!TalksToMachineService || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return BridgeWindowsServiceControl.QueryState(BridgeWindowsServiceDefinition.DefaultServiceName);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidDataException)
        {
            return null;
        }
    }

    private async Task WaitAsync(TimeSpan delay, Task connectionEnd, CancellationToken cancellationToken)
    {
        // With a timeout, SemaphoreSlim.WaitAsync completes false after the delay, completes true
        // when a wake is pending, or is cancelled with the token.
        var wake = _wake.WaitAsync(delay, cancellationToken);
        await Task.WhenAny(wake, connectionEnd).ConfigureAwait(false);
        // WhenAny does not throw for a cancelled task, so cancellation is raised here for the
        // catch blocks in RunAsync.
        cancellationToken.ThrowIfCancellationRequested();
    }
}
