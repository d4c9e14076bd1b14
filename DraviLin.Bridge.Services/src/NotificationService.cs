using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Notification service for receiving real-time notifications from the API.
/// Uses SignalR to connect to the OrderHub and listen for notifications.
/// Implements proper async disposal pattern for thread-safe cleanup.
/// </summary>
public class NotificationService : IAsyncDisposable, IDisposable
{
    private readonly ConfigurationService _configService;
    private readonly ILogger<NotificationService> _logger;
    private HubConnection? _hubConnection;
    private volatile int _isConnected; // 0 = disconnected, 1 = connected
    private int _disposed; // 0 = not disposed, 1 = disposed
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private static readonly TimeSpan[] RetryDelays = new[]
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    };

    // Stored so DisconnectAsync can cancel an in-flight join/invoke when the lock
    // wait times out, instead of blocking forever on _connectionLock held by a hung join.
    private CancellationTokenSource? _connectCts;
    private volatile SignalRConnectionState _connectionState = SignalRConnectionState.Idle;

    public event EventHandler<NotificationEventArgs>? NotificationReceived;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<SignalRConnectionState>? DetailedConnectionStateChanged;
    public event EventHandler<OrderCreatedNotificationArgs>? OrderCreated;

    public NotificationService(
        ConfigurationService configService,
        ILogger<NotificationService> logger)
    {
        _configService = configService;
        _logger = logger;
    }

    /// <summary>
    /// Current detailed SignalR link state (superset of the legacy bool flag).
    /// </summary>
    public SignalRConnectionState ConnectionState => _connectionState;

    /// <summary>
    /// Single state transition point keeping the detailed state, the legacy bool
    /// event and diagnostics in sync.
    /// </summary>
    private void SetConnectionState(SignalRConnectionState newState)
    {
        // Detailed state is written before the bool flag; a reader of IsConnected during a handler
        // for DetailedConnectionStateChanged still sees the previous value.
        _connectionState = newState;
        DetailedConnectionStateChanged?.Invoke(this, newState);

        // PollingOnly counts as connected for the bool flag and event, so device-token sessions
        // report a live link even though no hub is open.
        var connected = newState is SignalRConnectionState.Ready
            or SignalRConnectionState.PollingOnly;
        // Handlers are invoked on whichever thread triggers the change, including SignalR callback
        // threads during reconnect.
        Interlocked.Exchange(ref _isConnected, connected ? 1 : 0);
        ConnectionStateChanged?.Invoke(this, connected);

        _logger.LogDebug("SignalR connection state changed to: {State}", newState);
    }

    /// <summary>
    /// Connect to the SignalR Hub.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) == 1)
            return;

        CancellationTokenSource? connectCts = null;

        // Prevent concurrent connection attempts
        if (!await _connectionLock.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken))
        {
            _logger.LogWarning("Connection lock timeout - another connection attempt in progress");
            return;
        }

        try
        {
            // Connecting is raised before the existing hub is torn down, so observers briefly see
            // Connecting, then Disconnected from DisconnectInternalAsync, then the next state.
            SetConnectionState(SignalRConnectionState.Connecting);

            // Disconnect existing connection if any (must be done under lock)
            if (_hubConnection is not null)
            {
                _logger.LogInformation("Disconnecting existing SignalR connection before reconnect");
                // Runs while this method already holds _connectionLock; calling DisconnectAsync
                // here would wait on the same lock until its own 10-second timeout.
                await DisconnectInternalAsync();
            }

            var config = _configService.GetConfiguration();

            if (string.IsNullOrEmpty(config.ApiUrl))
            {
                _logger.LogWarning("Cannot connect to SignalR: Missing API URL");
                SetConnectionState(SignalRConnectionState.Error);
                return;
            }

            // Device-token sessions skip SignalR and rely on print polling.
            if (!string.IsNullOrWhiteSpace(config.DeviceToken))
            {
                _logger.LogInformation(
                    "SignalR skipped for Bridge device-token session; print polling remains active.");
                SetConnectionState(SignalRConnectionState.PollingOnly);
                return;
            }

            // Create SignalR connection
            var hubUrl = config.ApiUrl.TrimEnd('/') + "/hubs/order";
            _logger.LogInformation("Connecting to SignalR at: {Url}", hubUrl);

            _hubConnection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    // The provider returns null, so no bearer token is sent with the hub request.
                    options.AccessTokenProvider = () => Task.FromResult<string?>(null);
                })
                .WithAutomaticReconnect(RetryDelays)
                .Build();

            // Register event handlers
            _hubConnection.On<JsonElement>("OrderCreated", OnOrderCreated);
            _hubConnection.Reconnecting += OnReconnecting;
            _hubConnection.Reconnected += OnReconnected;
            _hubConnection.Closed += OnClosed;

            // Start connection
            // Derive a cancellation token from both the caller's token and a local
            // CTS so DisconnectAsync can cancel an in-flight join when the lock wait times out.
            connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Published only after the hub exists, so an earlier cancel has no source to hit; the
            // connect then proceeds normally.
            _connectCts = connectCts;

            // Cancellation of this token, from the caller or from DisconnectAsync/Dispose,
            // surfaces as an exception caught by the outer handler and ends in the Error state.
            await _hubConnection.StartAsync(connectCts.Token);

            // StartAsync returned — the SignalR TRANSPORT is up. Whether the device is
            // actually subscribed to its business is not yet known; it is distinguished below.
            SetConnectionState(SignalRConnectionState.Connected);
            _logger.LogInformation("SignalR transport connected to OrderHub");

            // Join business group if configured - with timeout
            if (config.BusinessId.HasValue)
            {
                SetConnectionState(SignalRConnectionState.Subscribing);
                using var joinCts = CancellationTokenSource.CreateLinkedTokenSource(connectCts.Token);
                joinCts.CancelAfter(TimeSpan.FromSeconds(10));

                try
                {
                    // The join runs under its own 10-second limit linked to connectCts, so either
                    // the timeout or an external cancel ends the wait.
                    await _hubConnection.InvokeAsync("JoinBusinessGroup", config.BusinessId.Value, joinCts.Token);
                    _logger.LogInformation("Joined business group: {BusinessId}", config.BusinessId.Value);

                    SetConnectionState(SignalRConnectionState.Ready);
                    return;
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("JoinBusinessGroup timed out for BusinessId: {BusinessId}. Notifications may not be received!", config.BusinessId.Value);
                    // A timed-out join leaves the transport open but unsubscribed; the state stays
                    // Connected rather than Ready so callers can tell notifications are not
                    // flowing. Cancellation of connectCts lands here too, not in the outer
                    // handler.
                    SetConnectionState(SignalRConnectionState.Connected);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to join business group: {BusinessId}. Notifications may not be received!",
                        config.BusinessId.Value);
                    SetConnectionState(SignalRConnectionState.Connected);
                    return;
                }
            }

            // No business group to join → nothing further to subscribe to.
            SetConnectionState(SignalRConnectionState.Ready);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to SignalR");
            SetConnectionState(SignalRConnectionState.Error);
        }
        finally
        {
            // The token source is cleared on every exit path, including the early returns for
            // missing URL, device-token and join outcomes, so a later disconnect never cancels a
            // disposed or stale source.
            connectCts?.Dispose();
            _connectCts = null;
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disconnect from the SignalR Hub.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Use lock to prevent concurrent disconnect operations
        if (!await _connectionLock.WaitAsync(TimeSpan.FromSeconds(10)))
        {
            // The lock is held by a connect attempt that may be hung in
            // StartAsync/JoinBusinessGroup (logout/disconnect must never block forever on
            // this lock). Cancel the in-flight attempt, then proceed to cleanup under the lock.
            _logger.LogWarning("Disconnect lock timeout - cancelling in-flight connect attempt");
            // Cancelling aborts only the attempt that registered this token; ConnectAsync's
            // finally then releases the lock, so the unbounded wait below can proceed. A connect
            // still waiting on the lock itself holds no token here and is not affected.
            _connectCts?.Cancel();
            await _connectionLock.WaitAsync();
        }

        try
        {
            await DisconnectInternalAsync();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private async Task DisconnectInternalAsync()
    {
        if (_hubConnection is not null)
        {
            try
            {
                // Unsubscribe from events to prevent memory leaks
                _hubConnection.Reconnecting -= OnReconnecting;
                // Handlers are detached before disposal so closing the hub does not raise OnClosed
                // and overwrite the Disconnected state set below.
                _hubConnection.Reconnected -= OnReconnected;
                _hubConnection.Closed -= OnClosed;

                await _hubConnection.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disconnecting SignalR");
            }
            finally
            {
                _hubConnection = null;
            }
        }

        SetConnectionState(SignalRConnectionState.Disconnected);
    }

    private void OnOrderCreated(JsonElement payload)
    {
        try
        {
            // API's formatted decode is DTO-friendly; indexed Bridge transports can arrive as direct AppOrder-shaped JSON.
            var orderId = payload.TryGetProperty("id", out var idProp)
                ? idProp.GetInt32()
                : payload.TryGetProperty("Id", out var directIdProp)
                    ? directIdProp.GetInt32()
                    : 0;
            var orderType = payload.TryGetProperty("orderType", out var typeProp)
                ? typeProp.GetString()
                : payload.TryGetProperty("OrderType", out var directTypeProp)
                    ? directTypeProp.GetString()
                    : null;

            _logger.LogInformation("OrderCreated received: OrderId={OrderId}, OrderType={OrderType}", orderId, orderType);

            // OrderCreated is raised before the toast notification; an exception from an
            // OrderCreated handler skips the toast.
            OrderCreated?.Invoke(this, new OrderCreatedNotificationArgs
            {
                OrderId = orderId,
                OrderType = orderType,
                Timestamp = DateTime.UtcNow,
            });

            NotificationReceived?.Invoke(this, new NotificationEventArgs
            {
                Title = "Yeni Sipariş",
                Message = $"Sipariş #{orderId} alındı",
                Timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing OrderCreated event");
        }
    }

    private Task OnReconnecting(Exception? arg)
    {
        _logger.LogWarning(arg, "SignalR reconnecting...");
        // Reconnect attempts reuse the Connecting state, so the bool flag drops to false while the
        // transport is retrying.
        SetConnectionState(SignalRConnectionState.Connecting);
        return Task.CompletedTask;
    }

    private async Task OnReconnected(string? arg)
    {
        _logger.LogInformation("SignalR reconnected: {ConnectionId}", arg);
        // `arg` is the new ConnectionId — the TRANSPORT is reconnected. Re-join the
        // business group and only report Ready once that subscription succeeds, so a join
        // failure after reconnect cannot masquerade as "notifications active".
        SetConnectionState(SignalRConnectionState.Connected);

        var config = _configService.GetConfiguration();
        // BusinessId is read fresh from configuration, so a business changed since the first
        // connect is joined here instead.
        if (config.BusinessId.HasValue && _hubConnection is not null)
        {
            SetConnectionState(SignalRConnectionState.Subscribing);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _hubConnection.InvokeAsync("JoinBusinessGroup", config.BusinessId.Value, cts.Token);
                _logger.LogInformation("Rejoined business group: {BusinessId}", config.BusinessId.Value);
                SetConnectionState(SignalRConnectionState.Ready);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rejoin business group: {BusinessId}. Notifications may not be received!",
                    config.BusinessId.Value);
                // A failed rejoin keeps the transport state at Connected, matching the initial
                // join path, so notifications are not reported active.
                SetConnectionState(SignalRConnectionState.Connected);
                return;
            }
        }

        SetConnectionState(SignalRConnectionState.Ready);
    }

    private Task OnClosed(Exception? arg)
    {
        if (arg is not null)
        {
            _logger.LogWarning(arg, "SignalR connection closed with error");
            // A non-null exception means the link ended abnormally, including after all reconnect
            // delays were exhausted.
            SetConnectionState(SignalRConnectionState.Error);
        }
        else
        {
            _logger.LogInformation("SignalR connection closed");
            SetConnectionState(SignalRConnectionState.Disconnected);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Whether the SignalR connection is currently connected.
    /// </summary>
    public bool IsConnected => Interlocked.CompareExchange(ref _isConnected, 0, 0) == 1;

    /// <summary>
    /// Synchronous Dispose - implements IDisposable pattern with proper cleanup.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Async disposal for proper async cleanup - implements IAsyncDisposable pattern.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        // Runs after DisposeAsyncCore has set _disposed, so this call returns at the guard and
        // does no further work.
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose pattern implementation with thread-safe cleanup.
    /// </summary>
    // Disposed pattern to prevent double disposal and race conditions
    protected virtual void Dispose(bool disposing)
    {
        // Atomic check and set to prevent double disposal
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return; // Already disposed

        if (disposing)
        {
            // Cancel an in-flight connect FIRST so a hub can be disposed even while
            // ConnectAsync is hung in JoinBusinessGroup.
            try
            {
                // Cancelling first lets a ConnectAsync blocked in StartAsync or the join exit and
                // release the lock before the hub below is thrown away.
                _connectCts?.Cancel();
            }
            catch { /* ignore cancellation errors */ }

            try
            {
                // Sync disposal - don't dispose semaphore immediately
                // to avoid ObjectDisposedException for pending async operations
                if (_hubConnection is not null)
                {
                    // Unsubscribe from events
                    _hubConnection.Reconnecting -= OnReconnecting;
                    _hubConnection.Reconnected -= OnReconnected;
                    _hubConnection.Closed -= OnClosed;

                    // Dispose hub connection in the background
                    var hub = _hubConnection;
                    _hubConnection = null;
                    // Hub disposal is fire-and-forget so the synchronous Dispose never blocks; its
                    // errors are swallowed.
                    _ = Task.Run(async () =>
                    {
                        try { await hub.DisposeAsync(); } catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during synchronous dispose cleanup");
            }

            // Defer disposal of _connectionLock so pending operations can finish
            // Schedule disposal on a background task after a grace period
            var semaphore = _connectionLock;
            // The semaphore is disposed only after 15 seconds so a ConnectAsync or DisconnectAsync
            // still inside the lock can release it; an operation running longer than that will hit
            // a disposed semaphore.
            Task.Run(async () =>
            {
                try
                {
                    // Wait for any pending operations to complete (max 15 seconds)
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    semaphore.Dispose();
                }
                catch
                {
                    // Ignore errors during final cleanup
                }
            });
        }
    }

    /// <summary>
    /// Async dispose core with proper locking to prevent deadlock.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Atomic check and set to prevent double disposal
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return; // Already disposed

        try
        {
            // Waits without a timeout for any connect to finish; unlike DisconnectAsync it does
            // not cancel an in-flight connect.
            await _connectionLock.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            // Lock already disposed
            return;
        }

        try
        {
            await DisconnectInternalAsync();
        }
        finally
        {
            try
            {
                _connectionLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Semaphore already disposed
            }

            // Now safe to dispose the semaphore
            try
            {
                // Disposed right after release; a caller still queued on the lock will see
                // ObjectDisposedException.
                _connectionLock.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed
            }
        }
    }
}

/// <summary>
/// Notification event args
/// </summary>
public class NotificationEventArgs : EventArgs
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// True when the toast is a service status banner (degraded / reconnected /
    /// queue-restored) rather than an ordinary notification.
    /// </summary>
    public bool IsSystemMessage { get; set; }
}

/// <summary>
/// Order created notification event args payload emitted from SignalR.
/// </summary>
public class OrderCreatedNotificationArgs : EventArgs
{
    public int OrderId { get; set; }
    public string? OrderType { get; set; }
    public DateTime Timestamp { get; set; }
}
