using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed class BridgeStartupSessionResult
{
    public bool StartMainWindow
    {
        get;
        init;
    }

    public bool RequiresInteractiveLogin
    {
        get;
        init;
    }

    public string Message
    {
        get;
        init;
    }

    /// <summary>
    /// Tells the main window that <see cref="Message"/> is a prompt for the person at this machine
    /// rather than a passing status line.
    /// </summary>
    public bool MessageIsPrompt
    {
        get;
        init;
    }
}

/// <summary>
/// Opens the Bridge's own device session when a saved pairing exists and asks for a pairing code
/// when it does not.
/// </summary>
public class BridgeStartupSessionService
{
    /// <summary>
    /// A hard limit on one bootstrap attempt. The timeout becomes the registration_timeout reason,
    /// which counts as a Cloud wait.
    /// </summary>
    private static readonly TimeSpan OperationAdmissionBootstrapTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Shown when no pairing was saved before.
    /// </summary>
    internal const string FirstRunPairingPrompt =
        "Bu bilgisayarı bağlamak için yazıcı yönetimi ekranında bir eşleştirme kodu oluşturup buraya girin.";

    private const string RepairingPrompt =
        "Eski kayıt silinmedi, saklandı. Yeniden bağlamak için yazıcı yönetimi ekranında bir eşleştirme kodu oluşturup buraya girin.";

    /// <summary>
    /// How long startup waits for operation admission before it opens the local service anyway;
    /// the attempt then finishes in the background.
    /// </summary>
    internal static TimeSpan StartupAdmissionWait { get; set; } = TimeSpan.FromSeconds(3);

    private readonly ConfigurationService _configService;
    private readonly AuthenticationService _authService;
    private readonly Func<IHybridEdgeOperationAdmissionBootstrapperV3>? _operationAdmissionBootstrapperFactory;
    private readonly ILogger<BridgeStartupSessionService> _logger;

    /// <summary>
    /// The still-running startup attempt when its wait ran out (test seam). The attempt runs to
    /// its own end in the background.
    /// </summary>
    internal Task<string?>? BackgroundAdmissionAttempt { get; private set; }

    public BridgeStartupSessionService(
        ConfigurationService configService,
        AuthenticationService authService,
        ILogger<BridgeStartupSessionService> logger,
        Func<IHybridEdgeOperationAdmissionBootstrapperV3>? operationAdmissionBootstrapperFactory = null)
    {
        _configService = configService;
        _authService = authService;
        _logger = logger;
        _operationAdmissionBootstrapperFactory = operationAdmissionBootstrapperFactory;
    }

    public async Task<BridgeStartupSessionResult> ResolveAsync()
    {
        // A saved pairing opens the main window whatever the admission result is, because
        // admission only limits offline sales.
        if (_authService.ActivateStoredDeviceTokenSession())
        {
            var message = "Kayıtlı Bridge cihaz eşleştirmesi kullanıldı.";
            var attempt = TryBootstrapOperationAdmissionAsync();

            // WhenAny never throws here, since TryBootstrapOperationAdmissionAsync turns every
            // exception into a reason code.
            if (await Task.WhenAny(attempt, Task.Delay(StartupAdmissionWait)).ConfigureAwait(false) != attempt)
            {
                // The observation below only logs how the abandoned attempt ends.
                BackgroundAdmissionAttempt = attempt;
                // Only a completion that ran to its end is logged, so reading completed.Result
                // cannot throw.
                _ = attempt.ContinueWith(
                    completed => LogStartupAdmissionOutcome(completed.Result, background: true),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.NotOnFaulted,
                    TaskScheduler.Default);

                _logger.LogInformation(
                    "Hybrid Edge V3 operation admission is still being prepared with Cloud; the Bridge opens its local service now and finishes it in the background. WaitedMs={WaitedMs}",
                    (long)StartupAdmissionWait.TotalMilliseconds);
                message += " İnternetsiz satış izni hazırlanıyor; arka planda tamamlanacak.";
            }
            else if (!string.IsNullOrWhiteSpace(await attempt.ConfigureAwait(false)))
            {
                LogStartupAdmissionOutcome(attempt.Result, background: false);
                message += " İnternetsiz satış izni şimdilik hazır değil; arka planda yeniden deneniyor.";
            }

            return new BridgeStartupSessionResult
            {
                StartMainWindow = true,
                Message = message
            };
        }

        // This runs only when no saved device token session could be opened.
        _authService.RequireManualLogin(
            "Bridge'i bağlamak için Yazıcılar sayfasında eşleştirme kodu oluşturup buraya girin.",
            "startup_missing_device_pairing");
        // A configuration that could not be read still holds a pairing this copy cannot open, so
        // it gets the repairing prompt instead of the first-run one.
        var notice = _configService.GetUnreadableConfigurationNotice();
        var isPrompt = true;
        // Any notice, whatever its reason, gets the repairing prompt; unknown reasons fall to the
        // damaged-file text.
        var prompt = notice is null ? FirstRunPairingPrompt : CreateRepairingPrompt(notice.Reason);

        return new BridgeStartupSessionResult
        {
            RequiresInteractiveLogin = true,
            Message = prompt,
            MessageIsPrompt = isPrompt
        };
    }

    internal static string CreateRepairingPrompt(string? reason)
    {
        // The cause sentence ends with a space because RepairingPrompt is appended right after it.
        var cause = reason switch
        {
            "other_windows_user" =>
                "Önceki eşleştirme bu Windows kullanıcısıyla açılamadı (parola sıfırlanmış ya da başka bir kullanıcı olabilir). ",
            "other_machine" =>
                "Önceki eşleştirme bu bilgisayarda açılamadı (Windows yeniden kurulmuş olabilir). ",
            _ => "Bridge ayar dosyası bozulduğu için önceki eşleştirme okunamadı. "
        };

        return cause + RepairingPrompt;
    }

    /// <summary>
    /// True for the reasons that mean Cloud has not answered yet.
    /// </summary>
    internal static bool IsCloudWaitReason(string reasonCode)
    {
        return reasonCode == "edge_v3_registration_timeout"
            || reasonCode == "edge_v3_bootstrap_in_progress"
            || reasonCode == "edge_v3_registration_transport_unavailable"
            || reasonCode == "edge_v3_registration_unavailable";
    }

    private void LogStartupAdmissionOutcome(string? disabledReason, bool background)
    {
        if (string.IsNullOrWhiteSpace(disabledReason))
        {
            if (background)
            {
                _logger.LogInformation(
                    "Hybrid Edge V3 operation admission became ready in the background after the start.");
            }

            return;
        }

        // Cloud-wait reasons are logged as information and other reasons as warnings; both are
        // retried in the background.
        if (IsCloudWaitReason(disabledReason))
        {
            _logger.LogInformation(
                "Hybrid Edge V3 operation admission is not ready at the start because Cloud did not answer; it is retried in the background. ReasonCode={ReasonCode}, Background={Background}",
                disabledReason,
                background);
            return;
        }

        _logger.LogWarning(
            "Hybrid Edge V3 operation admission bootstrap failed on startup; it is retried in the background. ReasonCode={ReasonCode}, Background={Background}",
            disabledReason,
            background);
    }

    private async Task<string?> TryBootstrapOperationAdmissionAsync()
    {
        var bootstrapper = _operationAdmissionBootstrapperFactory?.Invoke();
        if (bootstrapper is null)
        {
            // A missing factory, or one that returns null, counts as ready: there is no reason
            // code to report.
            return null;
        }

        using var timeout = new CancellationTokenSource(OperationAdmissionBootstrapTimeout);
        try
        {
            return await bootstrapper.EnsureActivatedOrGetDisabledReasonAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return "edge_v3_registration_timeout";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Hybrid Edge V3 operation admission bootstrap threw on startup.");
            // Every other exception becomes a reason code, so the awaited task never faults.
            return "edge_v3_bootstrap_failed";
        }
    }
}
