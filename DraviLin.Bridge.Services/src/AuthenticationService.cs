/*
 * Keeps the Bridge's cloud device session state in memory and moves it between states as pairing,
 * stored-session activation, cloud refusal and sign-out happen. Every state change goes through
 * SetState, which writes the state, message and retry time under one lock and then raises
 * AuthenticationStateChanged after releasing it. Pairing posts a one-time code to the cloud,
 * stores the returned device token through ConfigurationService, and resets an in-memory attempt
 * counter on success. Background work polls ShouldPauseAuthenticatedWork to learn whether it must
 * wait. The token itself is held by ConfigurationService; this service tracks only where the
 * session stands.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The Bridge's cloud device session: pairing with a one-time code, opening the stored session,
/// losing it when the cloud refuses it, and signing out.
/// </summary>
public sealed class AuthenticationService
{
    /// <summary>
    /// Appended to the API URL after its trailing slashes are trimmed, so the pairing request
    /// always goes to this path under the given base.
    /// </summary>
    internal const string PairingPath = "/api/bridge/pairing/complete";
    /// <summary>
    /// Together with PairingAttemptWindow, this caps pairing at five attempts per window. The
    /// window starts at the first attempt and does not slide with later ones.
    /// </summary>
    internal const int MaximumPairingAttempts = 5;
    internal static readonly TimeSpan PairingAttemptWindow = TimeSpan.FromMinutes(15);

    private readonly ConfigurationService _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceProvider _services;
    private readonly ILogger<AuthenticationService> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _state, _message, _retryAtUtc and _pairingAttempts, so readers see the state together
    /// with the message and retry time written with it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Stays Unknown until the first SetState call in this process.
    /// </summary>
    private BridgeAuthenticationState _state = BridgeAuthenticationState.Unknown;
    private string? _message;
    /// <summary>
    /// Holds a value only after a SetState call that passed a retry time, which here happens only
    /// for the pairing back-off; every other SetState call resets it to null.
    /// </summary>
    private DateTimeOffset? _retryAtUtc;
    /// <summary>
    /// Null means no attempt window is open; TryTakePairingAttempt opens a window and a successful
    /// pairing clears it.
    /// </summary>
    private PairingRateLimitEntry? _pairingAttempts;

    public AuthenticationService(
        ConfigurationService configuration,
        IHttpClientFactory httpClientFactory,
        IServiceProvider services,
        ILogger<AuthenticationService> logger)
        : this(configuration, httpClientFactory, services, logger, TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes the clock as a parameter, so the attempt window and back-off delays follow the given
    /// TimeProvider; the public constructor passes the system clock.
    /// </summary>
    internal AuthenticationService(
        ConfigurationService configuration,
        IHttpClientFactory httpClientFactory,
        IServiceProvider services,
        ILogger<AuthenticationService> logger,
        TimeProvider time)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    public BridgeAuthenticationState CurrentState
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>True while the Bridge has no usable device session and needs a new pairing.</summary>
    public bool IsAuthenticationRequired =>
        CurrentState is BridgeAuthenticationState.AuthRequired or BridgeAuthenticationState.RevokedDevice;

    /// <summary>Opens the stored device session; false when none is stored.</summary>
    public bool ActivateStoredDeviceTokenSession()
    {
        // Only checks that a session is stored; the cloud is not contacted, so Authenticated here
        // means a token is present, not that the cloud still accepts it.
        if (!_configuration.HasStoredDeviceSession())
        {
            return false;
        }

        SetState(BridgeAuthenticationState.Authenticated, "Kayıtlı cihaz oturumu açıldı.", "stored_session");
        return true;
    }

    /// <summary>
    /// Does not touch the stored tokens; it only changes the state, so work pauses until a new
    /// pairing.
    /// </summary>
    public void RequireManualLogin(string message, string errorCode) =>
        SetState(BridgeAuthenticationState.AuthRequired, message, errorCode);

    /// <summary>
    /// Sends the device token with every request of this client; a blank token sends none.
    /// </summary>
    internal static void ApplyDeviceTokenHeader(HttpClient client, string? deviceToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Removing first makes a repeated call replace the header instead of adding a second
        // value, and lets a blank token leave the client with no header at all.
        client.DefaultRequestHeaders.Remove("X-Bridge-Device-Token");
        if (!string.IsNullOrWhiteSpace(deviceToken))
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Bridge-Device-Token", deviceToken);
    }

    /// <summary>
    /// Whether work done in the device's name must wait now: while a pairing is required, or during
    /// a back-off until its retry time.
    /// </summary>
    public bool ShouldPauseAuthenticatedWork(out TimeSpan delay, out string? reason)
    {
        lock (_gate)
        {
            delay = TimeSpan.Zero;
            reason = null;
            // A Backoff whose retry time has passed falls to the default branch and returns false,
            // so no separate call is needed to leave the back-off. For example, with a retry time
            // of 10:15, a call at 10:20 returns false with a zero delay. Unknown and Authenticated
            // also return false.
            switch (_state)
            {
                case BridgeAuthenticationState.AuthRequired:
                case BridgeAuthenticationState.RevokedDevice:
                    reason = _message ?? "Bridge eşleştirmesi gerekli.";
                    return true;
                case BridgeAuthenticationState.Backoff when _retryAtUtc is { } retryAt && retryAt > _time.GetUtcNow():
                    delay = retryAt - _time.GetUtcNow();
                    reason = _message;
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Pairs this Bridge with the code created on the cloud's printer page and stores the device
    /// session it answers with. At most five attempts run in fifteen minutes.
    /// </summary>
    public async Task<PairingLoginResult> PairWithCodeAsync(string pairingCode, string apiUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiUrl);
        // The attempt is counted before any network call, so refused codes and unreachable-server
        // failures use up attempts too.
        if (!TryTakePairingAttempt(out var retryAt))
        {
            // The UTC retry time is converted to local time for display.
            var waitMessage = $"Çok fazla eşleştirme denemesi yapıldı. {retryAt.ToLocalTime():HH:mm} sonrasında yeniden deneyin.";
            SetState(BridgeAuthenticationState.Backoff, waitMessage, "pairing_rate_limited", retryAt);
            return new PairingLoginResult { Success = false, ErrorMessage = waitMessage };
        }

        // Trimming whitespace and trailing slashes keeps the concatenation from producing a double
        // slash. This trimmed URL is also what SaveDeviceToken stores.
        var baseUrl = apiUrl.Trim().TrimEnd('/');
        try
        {
            using var client = _httpClientFactory.CreateClient(RenbeVexApiHttpClientRegistration.InteractiveClientName);
            using var response = await client.PostAsJsonAsync(
                baseUrl + PairingPath,
                new
                {
                    pairingCode = pairingCode.Trim(),
                    machineName = Environment.MachineName,
                    bridgeVersion = BridgeRuntimeVersion.Value,
                }).ConfigureAwait(false);
            // The body is read before the status is checked, so an error answer can supply its own
            // message. An empty or non-JSON body becomes null, and Text then returns null for
            // every property.
            using var body = await ReadJsonAsync(response).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The server's own message wins. Without one, 404, 400 and 401 give the
                // invalid-or-expired-code text, and any other status gives the generic text with
                // its number; for example, a 503 with an empty body yields the text ending in
                // "(503)".
                var error = Text(body, "message")
                    ?? (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                        ? "Eşleştirme kodu geçersiz ya da süresi dolmuş."
                        : $"Sunucu eşleştirmeyi kabul etmedi ({(int)response.StatusCode}).");
                _logger.LogWarning("Bridge pairing was refused with {StatusCode}.", (int)response.StatusCode);
                return new PairingLoginResult { Success = false, ErrorMessage = error };
            }

            var deviceToken = Text(body, "deviceToken");
            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                return new PairingLoginResult { Success = false, ErrorMessage = "Sunucu bir cihaz oturumu döndürmedi." };
            }

            // Read only when businessId is a JSON number that fits Int32; a string value, a
            // fraction or a missing property gives null.
            int? businessId = body?.RootElement.TryGetProperty("businessId", out var id) == true && id.TryGetInt32(out var parsed) ? parsed : null;
            var businessName = Text(body, "businessName");
            // The token is saved before the state changes, so anything reacting to Authenticated
            // already finds the new session stored.
            _configuration.SaveDeviceToken(deviceToken, baseUrl, businessId, businessName);
            lock (_gate)
            {
                // A successful pairing resets the window, so the next pairing starts again with
                // five attempts.
                _pairingAttempts = null;
            }

            SetState(BridgeAuthenticationState.Authenticated, "Bridge eşleştirildi.", "paired");
            _logger.LogInformation("The Bridge paired with business {BusinessId}.", businessId);
            return new PairingLoginResult
            {
                Success = true,
                DeviceToken = deviceToken,
                BusinessId = businessId,
                BusinessName = businessName,
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // HttpClient timeouts surface as TaskCanceledException and are handled here too. These
            // failures leave the state unchanged, and the attempt stays counted.
            _logger.LogWarning(exception, "The Bridge could not reach the cloud to pair.");
            return new PairingLoginResult { Success = false, ErrorMessage = "Sunucuya bağlanılamadı. İnternet bağlantısını kontrol edin." };
        }
    }

    /// <summary>
    /// The cloud refused the device session captured in <paramref name="session"/>: it is cleared
    /// when it is still the stored one, and a pairing is required.
    /// </summary>
    internal Task<BridgeDeviceSessionRejectionOutcome> HandleDeviceSessionRejectedAsync(
        BridgeDeviceSessionEvidence session,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only at the start; once the tokens are cleared, the method
        // always completes.
        cancellationToken.ThrowIfCancellationRequested();
        // Clears only when the stored session still matches the refused one. When it does not
        // match, the state and the stored session are both left as they are.
        if (!_configuration.ClearTokensIfDeviceSessionMatches(session))
        {
            // A newer session replaced the refused one meanwhile; it stays.
            return Task.FromResult(BridgeDeviceSessionRejectionOutcome.Superseded);
        }

        _logger.LogWarning("The cloud refused the Bridge device session; a new pairing is required.");
        SetState(
            BridgeAuthenticationState.RevokedDevice,
            "Bridge cihaz oturumu bulut tarafından kapatıldı. Bridge'i yeniden eşleştirin.",
            "device_session_rejected");
        return Task.FromResult(BridgeDeviceSessionRejectionOutcome.CredentialCleared);
    }

    /// <summary>
    /// Signs this Bridge out and forgets its device session, unless local work that still belongs
    /// to it has not reached the cloud (or cannot be read): then nothing changes and false returns.
    /// </summary>
    public async Task<bool> LogoutAsync(CancellationToken cancellationToken)
    {
        // The unsent-work check runs only when the local database file exists and the service is
        // registered; otherwise sign-out goes ahead without checking.
        if (File.Exists(_configuration.GetLocalNodeDatabasePath())
            && _services.GetService<LocalNodeDatabaseService>() is { } database)
        {
            try
            {
                var unsent = await BridgeUpdateUnsentWorkReader.ReadAsync(database, cancellationToken).ConfigureAwait(false);
                if (unsent.Total > 0)
                {
                    _logger.LogWarning("Sign-out refused: {Count} local operation(s) have not reached the cloud.", unsent.Total);
                    return false;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any read failure other than cancellation refuses sign-out. Cancellation is not
                // caught, so it propagates as an exception with the tokens and state left
                // unchanged.
                _logger.LogWarning(exception, "Sign-out refused: the unsent local operations could not be read.");
                return false;
            }
        }

        // The tokens are cleared before the state changes, so subscribers that see AuthRequired
        // find no stored session.
        _configuration.ClearTokens();
        SetState(BridgeAuthenticationState.AuthRequired, "Bridge oturumu kapatıldı. Yeniden eşleştirin.", "logged_out");
        return true;
    }

    private bool TryTakePairingAttempt(out DateTimeOffset retryAt)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // The current window is reused only while less than the window length has passed since
            // it started. For example, with a window opened at 10:00, a call at 10:14 reuses it,
            // and a call at 10:15 opens a new one with a count of zero.
            var entry = _pairingAttempts is { } current && now - current.WindowStartedAtUtc < PairingAttemptWindow
                ? current
                : new PairingRateLimitEntry(0, now);
            retryAt = entry.WindowStartedAtUtc + PairingAttemptWindow;
            // A refused attempt stores the entry without incrementing it, so refusals neither
            // raise the count nor move the retry time past the window's end.
            if (entry.Count >= MaximumPairingAttempts)
            {
                _pairingAttempts = entry;
                return false;
            }

            // The with-expression creates a new record, so the entry is replaced rather than
            // changed in place.
            _pairingAttempts = entry with { Count = entry.Count + 1 };
            return true;
        }
    }

    private void SetState(BridgeAuthenticationState state, string message, string errorCode, DateTimeOffset? retryAtUtc = null)
    {
        lock (_gate)
        {
            _state = state;
            _message = message;
            _retryAtUtc = retryAtUtc;
        }

        // A subscriber's exception is logged and not rethrown, so it cannot fail the pairing,
        // rejection or sign-out that caused the change.
        try
        {
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs
            {
                State = state,
                Message = message,
                ErrorCode = errorCode,
                RetryAtUtc = retryAtUtc,
            });
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An authentication state subscriber failed.");
        }
    }

    /// <summary>
    /// Returns null for an empty or unparsable body instead of throwing, so error answers without
    /// JSON still go through the status-code branch.
    /// </summary>
    private static async Task<JsonDocument?> ReadJsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields a value only when the root is a JSON object and the property is a string; numbers,
    /// nulls, arrays and a null document all give null.
    /// </summary>
    private static string? Text(JsonDocument? document, string property) =>
        document?.RootElement.ValueKind == JsonValueKind.Object
        && document.RootElement.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
