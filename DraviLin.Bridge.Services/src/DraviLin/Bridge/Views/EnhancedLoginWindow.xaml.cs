/*
 * Runs the Bridge pairing window. Once loaded it preselects an environment, wires Enter and
 * Escape, and focuses the pairing code box. Pairing starts from the button or from Enter. A
 * non-waiting semaphore lets only one attempt run at a time. Each attempt checks the code and the
 * selected item, saves the environment name, and sends the trimmed code and the item's Tag URL to
 * the authentication service. On success it asks for a restart and shuts the application down. The
 * UI helpers go through Dispatcher.Invoke, and each message helper shows one of the error, success
 * and info panels and collapses the other two.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Views;

public partial class EnhancedLoginWindow : Window
{
    /// <summary>
    /// Used as the fallback selection when no stored device session can be restored. It only takes
    /// effect if some combo item's Tag equals it.
    /// </summary>
    private const string ProductionApiUrl = "https://api.pos-cloud.example";
    private readonly ConfigurationService _configService;
    private readonly AuthenticationService _authService;
    private readonly BridgeProcessRestartService _restartService;
    private readonly ILogger<EnhancedLoginWindow> _logger;
    /// <summary>
    /// Initial and maximum count of 1 make this a gate for a single pairing at a time. It is
    /// disposed in OnClosed.
    /// </summary>
    private readonly SemaphoreSlim _pairingSemaphore = new(1, 1);

    public EnhancedLoginWindow(
        ConfigurationService configService,
        AuthenticationService authService,
        BridgeProcessRestartService restartService,
        LoggingService loggingService,
        UpdateService updateService)
    {
        InitializeComponent();

        _configService = configService;
        _authService = authService;
        _restartService = restartService;
        var loggerFactory = loggingService.CreateLoggerFactory();
        _logger = loggerFactory.CreateLogger<EnhancedLoginWindow>();

        // Set version number
        SetVersionNumber();

        // Selection, shortcuts and focus are deferred to Loaded so the combo items and the pairing
        // code box are ready.
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Remove the event handler to prevent multiple calls
        Loaded -= OnWindowLoaded;

        // Restore persisted environment selection. Production is the only
        // new-setup default.
        RestoreEnvironmentSelection();

        // Configure keyboard shortcuts
        SetupKeyboardShortcuts();

        // Focus on pairing code input
        PairingCodeBox.Focus();
    }

    private void RestoreEnvironmentSelection()
    {
        var config = _configService.GetConfiguration();
        var hasRestorableSession = _configService.HasStoredDeviceSession();
        // The saved ApiUrl is reused only when a device session exists and the URL is non-blank.
        // For example, a blank saved URL with a session still falls back to production.
        var apiUrl = hasRestorableSession && !string.IsNullOrWhiteSpace(config.ApiUrl)
            ? config.ApiUrl
            : ProductionApiUrl;

        SelectEnvironment(apiUrl);
    }

    private void SelectEnvironment(string apiUrl)
    {
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            return;
        }

        // The typed foreach casts each item, so every item must be a ComboBoxItem. Tags are
        // compared ignoring case, and if nothing matches, the current selection stays as it is.
        foreach (ComboBoxItem item in EnvironmentCombo.Items)
        {
            if (string.Equals(item.Tag?.ToString(), apiUrl, StringComparison.OrdinalIgnoreCase))
            {
                EnvironmentCombo.SelectedItem = item;
                return;
            }
        }
    }

    private async void OnPairClick(object sender, RoutedEventArgs e) =>
        await PerformPairing();

    private async Task PerformPairing()
    {
        // A zero timeout returns false at once while another attempt holds the gate, so a repeated
        // click or Enter shows a wait message instead of queuing a second pairing.
        if (!await _pairingSemaphore.WaitAsync(0))
        {
            ShowError("Eşleştirme sürüyor, lütfen bekleyin…");
            return;
        }

        try
        {
            await PerformPairingInternal();
        }
        finally
        {
            // Released in finally so a later attempt is never locked out, even if the inner method
            // throws.
            _pairingSemaphore.Release();
        }
    }

    private async Task PerformPairingInternal()
    {
        HideMessages();

        if (string.IsNullOrWhiteSpace(PairingCodeBox.Text))
        {
            ShowError("Yazıcılar sayfasında oluşturulan eşleştirme kodunu girin.");
            PairingCodeBox.Focus();
            return;
        }

        if (EnvironmentCombo.SelectedItem is not ComboBoxItem selectedItem)
        {
            ShowError("Lütfen ortam seçin.");
            return;
        }

        // The server URL comes from the item's Tag, while its Content text is what gets stored as
        // LastEnvironment.
        var apiUrl = selectedItem.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            ShowError("Geçersiz sunucu adresi.");
            return;
        }

        try
        {
            SetUIState(false);
            ShowProgress(true);

            var selectedEnvironment = selectedItem.Content?.ToString();
            // This is written before the pairing call, so the chosen environment name is persisted
            // even when pairing fails.
            _configService.UpdateConfiguration(config =>
            {
                config.LastEnvironment = selectedEnvironment;
            });

            var result = await _authService.PairWithCodeAsync(
                PairingCodeBox.Text.Trim(),
                apiUrl);
            if (!result.Success)
            {
                ShowError(result.ErrorMessage ?? "Eşleştirme başarısız.");
                PairingCodeBox.Focus();
                return;
            }

            ShowSuccess("Bridge eşleştirildi. Güvenli yerel veri bağlantısı için yeniden başlatılıyor...");
            // After the restart request the app shuts down, yet the finally block below still runs
            // and re-enables the controls.
            _restartService.RestartAfterPairing(false);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pairing error");
            ShowError($"Eşleştirme hatası: {ex.Message}");
        }
        finally
        {
            SetUIState(true);
            ShowProgress(false);
        }
    }

    private void SetVersionNumber() =>
        VersionText.Text = BridgeRuntimeVersion.DisplayValue;

    private void SetupKeyboardShortcuts()
    {
        // Enter to pair, Escape to exit
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter && PairButton.IsEnabled)
            {
                // Fire-and-forget, because errors are caught inside. The semaphore keeps this from
                // overlapping a button click.
                _ = PerformPairing();
            }
            else if (e.Key == Key.Escape)
            {
                // Null arguments are passed because OnExitClick never reads them.
                OnExitClick(null!, null!);
            }
        };
    }

    private void SetUIState(bool enabled)
    {
        // Invoke runs the change synchronously on the window's thread, so these helpers can be
        // called from any thread.
        Dispatcher.Invoke(() =>
        {
            PairingCodeBox.IsEnabled = enabled;
            PairButton.IsEnabled = enabled;
            EnvironmentCombo.IsEnabled = enabled;
        });
    }

    private void ShowProgress(bool show)
    {
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    private void ShowError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            ErrorMessage.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            SuccessPanel.Visibility = Visibility.Collapsed;
            InfoPanel.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Login messages reuse the error panel, which hides the success and info panels.
    /// </summary>
    public void ShowLoginMessage(string message) => ShowError(message);

    /// <summary>
    /// Shows an informational message in its own panel and collapses the error and success panels.
    /// </summary>
    public void ShowPairingPrompt(string message) =>
        Dispatcher.Invoke(() =>
        {
            InfoMessage.Text = message;
            InfoPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;
    });

    private void ShowSuccess(string message)
    {
        Dispatcher.Invoke(() =>
        {
            SuccessMessage.Text = message;
            SuccessPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            InfoPanel.Visibility = Visibility.Collapsed;
        });
    }

    private void HideMessages()
    {
        Dispatcher.Invoke(() =>
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;
            InfoPanel.Visibility = Visibility.Collapsed;
        });
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is required so the shell opens the help URL in the default browser
            // instead of trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://pos-cloud.example/help/bridge",
                UseShellExecute = true
            });
        }
        catch
        {
            ShowError("Yardım sayfası açılamadı.");
        }
    }

    private void OnExitClick(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The pairing semaphore lives as long as the window and is disposed once it closes.
        _pairingSemaphore.Dispose();
    }
}
