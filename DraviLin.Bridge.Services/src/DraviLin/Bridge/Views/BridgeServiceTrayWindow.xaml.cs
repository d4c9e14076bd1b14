/*
 * Runs the tray icon and status window for a client that talks to the Bridge service through a
 * BridgeTrayController. The controller's events are posted onto the dispatcher and painted into
 * text fields, a warnings list, a 50-entry activity list and throttled tray balloons. These events
 * are status, unavailability, service missing, notifications and print jobs. Connection state
 * lives in a few fields that ShowStatus and ShowUnavailable hand back and forth. Because of them,
 * the first status after an outage is logged as a restart, and a short outage shows as restarting
 * instead of as a failure. Buttons send requests through AnswerAsync or
 * RunAdministratorRequestAsync, and Exit cancels one shared token that ends the controller loop
 * and the show-request thread.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DraviLin.Bridge.Services;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Views;

/// <summary>Client-only tray replacement when the service owns the machine.</summary>
public partial class BridgeServiceTrayWindow : Window
{
    /// <summary>
    /// Number of log lines asked from the service on each refresh of the logs tab.
    /// </summary>
    private const int LogLines = 200;
    /// <summary>
    /// Cap on the activity list; AddActivity drops the oldest entries beyond it.
    /// </summary>
    private const int MaximumActivities = 50;
    /// <summary>
    /// Span after a disconnect during which ShowUnavailable shows the gold restarting banner
    /// instead of the failure text, unless the user asked to stop the service within the same span.
    /// </summary>
    internal static readonly TimeSpan RestartGrace = TimeSpan.FromSeconds(90);

    private readonly BridgeTrayController _controller;
    private readonly ObservableCollection<BridgeTrayActivity> _activities = new();
    /// <summary>
    /// Rebuilt on every status from the service's warnings plus the tray's own, and bound to
    /// WarningsList.
    /// </summary>
    private readonly ObservableCollection<BridgeControlWarning> _warnings = new();
    private readonly DispatcherTimer _logRefresh;
    /// <summary>
    /// Cancelled only by Exit; its token stops the controller loop, the show-request thread and any
    /// request still in flight.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Logs folder from the latest status, used by the open-folder button; null until a status
    /// arrives.
    /// </summary>
    private string? _logsDirectory;
    /// <summary>
    /// Service state from the previous status, reset to null on disconnect, so the first status of
    /// each connection adds no state-change entry.
    /// </summary>
    private string? _lastServiceState;
    /// <summary>
    /// True between a status event and the next unavailable event; drives the connected and
    /// disconnected activity entries.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Set when a connected session drops and cleared by the next status; null at start, which is
    /// how ShowStatus tells a first connection from a reconnect.
    /// </summary>
    private DateTime? _disconnectedAtUtc;
    /// <summary>
    /// Time the user confirmed stopping the service, so the outage that follows shows its real
    /// reason instead of a restart.
    /// </summary>
    private DateTime? _stopAskedAtUtc;
    /// <summary>
    /// Keeps the outage balloon to one per disconnect; reset when the service answers again.
    /// </summary>
    private bool _outageReported;
    private bool _exiting;
    /// <summary>
    /// Start of the 3-second balloon throttle; MinValue lets the first balloon through.
    /// </summary>
    private DateTime _lastBalloonAtUtc = DateTime.MinValue;

    /// <summary>
    /// Wires the controller's events to the UI, starts the controller loop on the thread pool and
    /// starts a background thread that opens the window each time showRequests is signaled.
    /// </summary>
    internal BridgeServiceTrayWindow(BridgeTrayController controller, EventWaitHandle showRequests,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(showRequests);
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        var log = logger ?? NullLogger.Instance;
        // Controls exist only after InitializeComponent, so the tooltip, list bindings and button
        // state are set after it.
        InitializeComponent();
        BridgeTrayToolTip.Attach(TrayIcon, exception =>
            log.LogWarning(exception, "The tray's tooltip could not open; the next one is new."));
        ActivityList.ItemsSource = _activities;
        WarningsList.ItemsSource = _warnings;
        StartServiceButton.Visibility = Visibility.Collapsed;

        // Each controller event is re-posted through Dispatcher.BeginInvoke, so every handler
        // below runs on the UI thread whatever thread raises it.
        _controller.StatusChanged += (status, trayWarnings) => Dispatcher.BeginInvoke(
            () => ShowStatus(status, trayWarnings));
        _controller.Unavailable += reason => Dispatcher.BeginInvoke(() => ShowUnavailable(reason));
        _controller.ServiceMissing += () => Dispatcher.BeginInvoke(HandOverToDesktopBridge);
        _controller.Notified += notification => Dispatcher.BeginInvoke(() => ShowNotification(notification));
        _controller.PrintJobChanged += printJob => Dispatcher.BeginInvoke(() => ShowPrintJob(printJob));

        // Uses the controller's status interval; a tick does nothing unless the logs tab is
        // selected and the window is visible.
        _logRefresh = new DispatcherTimer { Interval = BridgeTrayController.StatusInterval };
        _logRefresh.Tick += async (_, _) =>
        {
            if (LogsTab.IsSelected && IsVisible)
            {
                await RefreshLogsAsync();
            }
        };

        var token = _closing.Token;
        _ = Task.Run(() => _controller.RunAsync(token));
        // WaitAny returns 0 when showRequests is signaled and 1 when the closing token is
        // cancelled, so the loop opens the window once per signal and ends on Exit; as a
        // background thread it does not keep the process alive.
        new Thread(() =>
        {
            var handles = new WaitHandle[] { showRequests, token.WaitHandle };
            while (WaitHandle.WaitAny(handles) == 0)
            {
                Dispatcher.BeginInvoke(() => Open(false));
            }
        }) { IsBackground = true, Name = "DraviLin Bridge tray show requests" }.Start();
    }

    internal void Open(bool minimized)
    {
        // Minimized start: the window is shown without activation and hidden at once, so it is
        // left only in the tray.
        if (minimized)
        {
            ShowActivated = false;
            WindowState = WindowState.Minimized;
            Show();
            Hide();
        }
        else
        {
            ShowActivated = true;
            // Restores the normal state first, so a window that OnStateChanged hid while minimized
            // comes back on screen.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
        }
        // The log timer is started on every open and stopped only in Exit.
        _logRefresh.Start();
    }

    private void ShowStatus(BridgeControlStatus status, IReadOnlyList<BridgeControlWarning> trayWarnings)
    {
        UnavailableBanner.Visibility = Visibility.Collapsed;
        // A name with an ID reads e.g. "Shop (ID: 42)", a name without an ID shows the name alone,
        // and a null or empty name shows the not-bound text.
        BusinessNameText.Text = status.BusinessName is { Length: > 0 } businessName
            ? status.BusinessId is { } businessId ? $"{businessName} (ID: {businessId})" : businessName
            : "İşletme bağlı değil";
        (StateText.Text, StateIndicator.Background) = DescribeState(status.ServiceState);
        CloudText.Text = status.CloudConnection switch
        {
            "connected" => "Bağlı",
            "connecting" => "Bağlanıyor",
            _ => "Bağlı değil"
        };
        PrintingText.Text = status.PrintServiceConnected ? "Çalışıyor" : "Çalışmıyor";
        LanText.Text = status.ManagedLanStatus ?? "-";
        // Example: 3 pending and 2 under review reads "3 işlem, 2 işlem inceleme bekliyor"; with a
        // review count of 0 it reads only "3 işlem".
        PendingText.Text = status.NeedsReviewCount > 0
            ? $"{status.PendingSyncCount} işlem, {status.NeedsReviewCount} işlem inceleme bekliyor"
            : $"{status.PendingSyncCount} işlem";
        // Shown as total / succeeded / failed, for example "10 / 9 / 1".
        JobsText.Text = $"{status.Jobs.Total} / {status.Jobs.Succeeded} / {status.Jobs.Failed}";
        DeviceText.Text = status.DeviceId ?? "Kayıtlı değil";
        VersionText.Text = "v" + status.ServiceVersion;
        PairingPanel.Visibility = status.ServiceState == "pairing_required"
            ? Visibility.Visible : Visibility.Collapsed;
        // The update button shows when the controller talks to the machine service or a pending
        // version is known; the check button needs the machine service.
        UpdateButton.Visibility = _controller.TalksToMachineService || status.Update.PendingVersion is not null
            ? Visibility.Visible : Visibility.Collapsed;
        CheckUpdatesButton.Visibility = _controller.TalksToMachineService
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatusText.Text = DescribeUpdate(status.Update);
        _logsDirectory = status.LogsDirectory;
        // Cleared and refilled rather than merged, so a warning missing from the latest status
        // disappears from the window.
        _warnings.Clear();
        foreach (var warning in status.Warnings.Concat(trayWarnings))
        {
            _warnings.Add(warning);
        }
        WarningsList.Visibility = _warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        LastUpdateText.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";
        TrayIcon.ToolTipText = $"DraviLin Bridge - {StateText.Text}\n{BusinessNameText.Text}";

        // First status after being disconnected: a null disconnect time means this is the first
        // connection; otherwise the service came back, and this is logged as a restart.
        if (!_connected)
        {
            _connected = true;
            AddActivity(_disconnectedAtUtc is null
                ? "Bridge hizmetine bağlanıldı."
                : "Bridge yeniden başladı.");
            _disconnectedAtUtc = null;
            _outageReported = false;
        }
        // A state change is logged only when a previous state is known, so the first status after
        // any connect adds no second entry.
        if (_lastServiceState != status.ServiceState)
        {
            if (_lastServiceState is not null)
            {
                AddActivity("Bridge hizmeti: " + StateText.Text);
            }
            _lastServiceState = status.ServiceState;
        }
    }

    private void ShowUnavailable(BridgeTrayUnavailableReason reason)
    {
        // Only the step from connected records the disconnect time; later unavailable events keep
        // it, so the grace span counts from the actual drop.
        if (_connected)
        {
            _connected = false;
            _lastServiceState = null;
            _disconnectedAtUtc = DateTime.UtcNow;
            AddActivity("Bridge hizmetiyle bağlantı kesildi.");
        }

        // A service restart installs the staged update or hands the machine over:
        // check and admin windows are expected in that span, so they read better
        // as waiting than as refusals.
        if (_disconnectedAtUtc is { } disconnectedAt
            && DateTime.UtcNow - disconnectedAt < RestartGrace
            && !(_stopAskedAtUtc is { } stopAskedAt && DateTime.UtcNow - stopAskedAt < RestartGrace)
            && reason is not (BridgeTrayUnavailableReason.Stopping
                or BridgeTrayUnavailableReason.NotInstalled))
        {
            // Example: the connection dropped at 12:00:00 and the reason is Stopped. An event at
            // 12:01:00 is 60 s in and shows restarting, while one at 12:01:31 is past 90 s and
            // falls through to the Stopped text and the outage balloon. Before any first
            // connection the disconnect time is null, so this branch is never taken then.
            ShowRestarting();
            return;
        }

        UnavailableText.Text = reason switch
        {
            BridgeTrayUnavailableReason.Stopped
                => "Bridge hizmeti çalışmıyor: durdurulmuş. Siparişler bu bilgisayardan yazdırılmıyor.",
            BridgeTrayUnavailableReason.Starting
                => "Bridge hizmeti başlatılıyor...",
            BridgeTrayUnavailableReason.Stopping => "Bridge hizmeti duruyor...",
            BridgeTrayUnavailableReason.NotInstalled
                => "Bridge hizmeti bu bilgisayarda kurulu değil.",
            BridgeTrayUnavailableReason.NotTrusted
                => "Bridge hizmetine güvenli bağlanılamadı: başka bir program onun adını kullanıyor. Bilgisayarı yeniden başlatın.",
            _ => "Bridge hizmeti çalışmıyor ya da yanıt vermiyor. Yeniden deneniyor..."
        };
        // The start button appears only for a plain stop, and only when this client talks to the
        // machine service.
        StartServiceButton.Visibility = reason == BridgeTrayUnavailableReason.Stopped
                && _controller.TalksToMachineService
            ? Visibility.Visible : Visibility.Collapsed;
        UnavailableBanner.Visibility = Visibility.Visible;
        StateText.Text = "Bridge hizmeti çalışmıyor";
        StateIndicator.Background = Brushes.Red;
        PairingPanel.Visibility = Visibility.Collapsed;
        TrayIcon.ToolTipText = "DraviLin Bridge - Bridge hizmeti çalışmıyor";

        // No balloon before the first connection, since the disconnect time is still null then,
        // and at most one per outage.
        if (_disconnectedAtUtc is not null && !_outageReported)
        {
            _outageReported = true;
            ShowBalloon("Bridge hizmeti çalışmıyor", UnavailableText.Text, BalloonIcon.Error);
        }
    }

    /// <summary>
    /// Gold restarting state; the caller returns before the outage balloon, so that balloon waits
    /// until the grace span has passed.
    /// </summary>
    private void ShowRestarting()
    {
        UnavailableText.Text = "Bridge yeniden başlıyor. İşlemler bu sırada bulut üzerinden sürüyor; Bridge birazdan kendiliğinden döner.";
        StartServiceButton.Visibility = Visibility.Collapsed;
        UnavailableBanner.Visibility = Visibility.Visible;
        StateText.Text = "Yeniden başlıyor";
        StateIndicator.Background = Brushes.Gold;
        PairingPanel.Visibility = Visibility.Collapsed;
        TrayIcon.ToolTipText = "DraviLin Bridge - Yeniden başlıyor";
    }

    /// <summary>
    /// Builds e.g. "Sürüm 1.2.0, 1.3.0 indi, kurulmayı bekliyor, son denetim 14:05" for a staged
    /// update checked at 14:05 local time. Null parts are dropped, so an unknown state that was
    /// never checked gives only "Sürüm 1.2.0".
    /// </summary>
    private static string? DescribeUpdate(BridgeControlUpdateStatus update)
    {
        string? state = update.State switch
        {
            "checking" => "denetleniyor",
            "check_failed" => "denetlenemedi",
            "downloading" => update.PendingVersion + " iniyor",
            "staged" => update.PendingVersion + " indi, kurulmayı bekliyor",
            "applying" => update.PendingVersion + " kuruluyor",
            _ when update.LastCheckedAtUtc is not null => "güncel",
            _ => null
        };
        string? checkedAt = update.LastCheckedAtUtc is { } at
            ? $"son denetim {at.ToLocalTime():HH:mm}"
            : null;
        return string.Join(", ", new[] { "Sürüm " + update.CurrentVersion, state, checkedAt }
            .Where(part => part is not null));
    }

    /// <summary>
    /// Any state not listed, including an empty one, is shown as starting with a gold indicator.
    /// </summary>
    private static (string Text, Brush Brush) DescribeState(string serviceState) => serviceState switch
    {
        "running" => ("Çalışıyor", Brushes.LightGreen),
        "degraded" => ("Bulut kaydı bekleniyor", Brushes.Orange),
        "pairing_required" => ("Eşleştirme gerekli", Brushes.Orange),
        "recovery_only" => ("Onarım gerekli", Brushes.Red),
        "handover_pending" => ("Hizmete geçiş bekleniyor", Brushes.Orange),
        "stopping" => ("Duruyor", Brushes.Orange),
        _ => ("Başlatılıyor", Brushes.Gold)
    };

    /// <summary>
    /// Every notification is logged, but its balloon can still be dropped by the 3-second throttle
    /// in ShowBalloon.
    /// </summary>
    private void ShowNotification(BridgeControlNotificationEvent notification)
    {
        AddActivity(notification.Title + ": " + notification.Message);
        ShowBalloon(notification.Title, notification.Message, notification.Severity switch
        {
            "error" => BalloonIcon.Error,
            "warning" => BalloonIcon.Warning,
            _ => BalloonIcon.Info
        });
    }

    private void ShowPrintJob(BridgeControlPrintJobEvent printJob)
    {
        // States other than these three are ignored; only a failure raises a balloon, naming the
        // printer when one is known.
        switch (printJob.State)
        {
            case "received":
                AddActivity("Yazdırma işi alındı: #" + printJob.JobId);
                break;
            case "completed":
                AddActivity("Yazdırma tamamlandı: #" + printJob.JobId);
                break;
            case "failed":
                AddActivity("Yazdırma hatası: #" + printJob.JobId);
                ShowBalloon(
                    "Yazdırma hatası",
                    $"İş #{printJob.JobId} yazdırılamadı{(printJob.PrinterName is not null ? " (" + printJob.PrinterName + ")" : string.Empty)}.",
                    BalloonIcon.Error);
                break;
        }
    }

    /// <summary>
    /// Inserts at the top with a local HH:mm:ss stamp and trims from the bottom, so a 51st entry
    /// pushes out the oldest.
    /// </summary>
    private void AddActivity(string message)
    {
        _activities.Insert(0, new BridgeTrayActivity(message, DateTime.Now.ToString("HH:mm:ss")));
        while (_activities.Count > MaximumActivities)
        {
            _activities.RemoveAt(_activities.Count - 1);
        }
    }

    /// <summary>
    /// A balloon within 3 seconds of the last shown one is dropped, not queued; only a balloon that
    /// is shown moves the throttle start.
    /// </summary>
    private void ShowBalloon(string title, string message, BalloonIcon icon)
    {
        var now = DateTime.UtcNow;
        if (now - _lastBalloonAtUtc < TimeSpan.FromSeconds(3))
        {
            return;
        }
        _lastBalloonAtUtc = now;
        TrayIcon.ShowBalloonTip(title, message, icon);
    }

    /// <summary>
    /// With no machine install stage the tray just quits. Otherwise it tries to start the desktop
    /// bridge and quits whether or not that worked, with a dialog on a Win32 or InvalidOperation
    /// failure.
    /// </summary>
    private void HandOverToDesktopBridge()
    {
        if (BridgeMachineInstall.ReadStage() == BridgeMachineInstallStage.None)
        {
            Exit();
            return;
        }
        try
        {
            BridgeTrayProgram.HandOverToDesktopBridge();
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show("Bridge hizmeti kurulu değil ve masaüstü Bridge başlatılamadı. DraviLin Bridge'i yeniden açın.",
                "DraviLin Bridge", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Exit();
    }

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        // Placeholder only; the next status or unavailable event from the controller overwrites
        // it.
        UnavailableText.Text = "Yeniden deneniyor...";
        _controller.RetryNow();
    }

    private async void OnStartServiceClick(object sender, RoutedEventArgs e)
    {
        // Disabled while the request runs so it cannot be sent twice. The finally block re-enables
        // it and asks for a fresh status whether the start worked, returned false or threw one of
        // the caught exceptions.
        StartServiceButton.IsEnabled = false;
        try
        {
            UnavailableText.Text = "Bridge hizmeti başlatılıyor...";
            if (!await _controller.StartServiceAsync(_closing.Token))
            {
                Say("Bridge hizmeti başlatılamadı. Windows yönetici onayı verildi mi, kontrol edin.", MessageBoxImage.Warning);
            }
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or TimeoutException)
        {
            Say("Bridge hizmeti başlatılamadı: " + exception.Message, MessageBoxImage.Warning);
        }
        finally
        {
            StartServiceButton.IsEnabled = true;
            _controller.RetryNow();
        }
    }

    private async void OnPairClick(object sender, RoutedEventArgs e)
    {
        // The code is trimmed, and an empty code is refused before any request goes out.
        var code = PairingCodeBox.Text.Trim();
        if (code.Length == 0)
        {
            Say("Yazıcı yönetiminde oluşturulan eşleştirme kodunu girin.", MessageBoxImage.Information);
            return;
        }
        PairButton.IsEnabled = false;
        try
        {
            await AnswerAsync(() => _controller.PairAsync(code, _closing.Token));
            // Runs once AnswerAsync returns, whether the pairing was accepted, rejected or lost to
            // a connection failure.
            PairingCodeBox.Clear();
        }
        finally
        {
            PairButton.IsEnabled = true;
        }
    }

    private async void OnRefreshPrintersClick(object sender, RoutedEventArgs e) => await RefreshPrintersAsync();

    /// <summary>
    /// Binds the grid to the service's printer list; on a connection failure the previous rows stay
    /// and a dialog explains why.
    /// </summary>
    private async Task RefreshPrintersAsync()
    {
        try
        {
            var printers = await _controller.ListPrintersAsync(_closing.Token);
            PrintersGrid.ItemsSource = printers.Printers;
        }
        catch (Exception exception) when (IsConnectionFailure(exception))
        {
            Say(FailureMessage(exception), MessageBoxImage.Warning);
        }
    }

    private async void OnTestPrintClick(object sender, RoutedEventArgs e)
    {
        // With no row selected the name is null, the same value the tray's own test print sends.
        var name = (PrintersGrid.SelectedItem as BridgeControlPrinter)?.Name;
        await AnswerAsync(() => _controller.TestPrintAsync(name, _closing.Token));
    }

    private async void OnTrayTestPrintClick(object sender, RoutedEventArgs e)
    {
        await AnswerAsync(() => _controller.TestPrintAsync(null, _closing.Token));
    }

    private async void OnRefreshLogsClick(object sender, RoutedEventArgs e) => await RefreshLogsAsync();

    /// <summary>
    /// Shows the last LogLines lines, scrolled to the end. Failures go into the text box instead of
    /// a dialog, because the timer calls this on every tick while the tab is open.
    /// </summary>
    private async Task RefreshLogsAsync()
    {
        try
        {
            var tail = await _controller.ReadLogsAsync(LogLines, _closing.Token);
            LogsTextBox.Text = string.Join(Environment.NewLine, tail.Lines);
            LogsTextBox.ScrollToEnd();
        }
        catch (Exception exception) when (IsConnectionFailure(exception))
        {
            LogsTextBox.Text = FailureMessage(exception);
        }
    }

    private void OnOpenLogFolderClick(object sender, RoutedEventArgs e)
    {
        // The folder must be known from a status and exist on this machine.
        if (string.IsNullOrWhiteSpace(_logsDirectory) || !Directory.Exists(_logsDirectory))
        {
            Say("Log klasörü açılamadı. Bridge hizmetine bağlanılınca yeniden deneyin.", MessageBoxImage.Information);
            return;
        }
        // The path is quoted so a folder with spaces reaches Explorer as one argument; the
        // returned Process is disposed at once because nothing waits on it.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _logsDirectory + "\"") { UseShellExecute = true })?.Dispose();
    }

    private async void OnReconnectClick(object sender, RoutedEventArgs e)
    {
        // With activity set, an accepted reconnect goes to the activity list instead of a dialog.
        await AnswerAsync(() => _controller.ReconnectAsync(_closing.Token), activity: true);
    }

    private async void OnRestartServiceClick(object sender, RoutedEventArgs e)
    {
        if (Ask("Bridge hizmeti yeniden başlatılsın mı? Birkaç saniye boyunca siparişler yazdırılmaz."))
        {
            var accepted = await AnswerAsync(
                () => _controller.RestartServiceAsync(_closing.Token), activity: true);
            // A fresh status is requested only when the service accepted the restart.
            if (accepted)
            {
                _controller.RetryNow();
            }
        }
    }

    private async void OnUnpairClick(object sender, RoutedEventArgs e)
    {
        if (Ask("Bridge eşleştirmesi kaldırılsın mı? Yeni bir eşleştirme koduyla yeniden eşleştirilene kadar bu bilgisayar sipariş yazdırmaz."))
        {
            await RunAdministratorRequestAsync("pairing.unpair");
        }
    }

    private async void OnStopServiceClick(object sender, RoutedEventArgs e)
    {
        if (Ask("Bridge hizmeti durdurulsun mu? Yeniden başlatılana kadar siparişler bu bilgisayardan yazdırılmaz."))
        {
            // Stamped before the request, so any disconnect in the next 90 seconds shows its real
            // reason instead of the restarting banner.
            _stopAskedAtUtc = DateTime.UtcNow;
            await RunAdministratorRequestAsync("service.stop");
        }
    }

    private async void OnWarningSeenClick(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the warning row it sits in; any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not BridgeControlWarning warning)
        {
            return;
        }
        if (await AnswerAsync(() => _controller.DismissWarningAsync(warning.Code, _closing.Token), activity: true))
        {
            // Removed locally only when the service accepted; the next status rebuilds the list
            // from the service anyway.
            _warnings.Remove(warning);
            WarningsList.Visibility = _warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        // Disabled until the check returns so it is not sent twice.
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            await AnswerAsync(() => _controller.CheckForUpdatesAsync(_closing.Token));
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async void OnApplyUpdateClick(object sender, RoutedEventArgs e)
    {
        // A click that finds nothing new changes nothing - it only checks for the
        // next release, so its wording does not promise a restart that may not come.
        if (Ask("Bridge güncellemeleri denetlensin mi? Yeni bir sürüm varsa hemen uygulanır: açık ekranlar birkaç saniyeliğine buluta geçer ve Bridge kendiliğinden yeniden başlar."))
        {
            await RunAdministratorRequestAsync("updates.apply");
        }
    }

    /// <summary>
    /// Sends an administrator request by type name, and Win32 and InvalidOperation failures become
    /// a dialog. A status refresh is asked for in every case, so the window catches up with a stop,
    /// unpair or update.
    /// </summary>
    private async Task RunAdministratorRequestAsync(string requestType)
    {
        try
        {
            await _controller.RunAdministratorRequestAsync(requestType, _closing.Token);
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Say("Yönetici işlemi başlatılamadı: " + exception.Message, MessageBoxImage.Warning);
        }
        finally
        {
            _controller.RetryNow();
        }
    }

    /// <summary>
    /// Runs a controller request and reports the service's message, or "Tamam." / "İşlem
    /// yapılamadı." when none is sent. With activity set, accepted answers go to the activity list
    /// while rejections still open a dialog. Returns Accepted, or false after a connection failure;
    /// other exceptions pass through.
    /// </summary>
    private async Task<bool> AnswerAsync(Func<Task<BridgeControlActionResult>> request,
        bool activity = false)
    {
        try
        {
            var answer = await request();
            var message = answer.Message ?? (answer.Accepted ? "Tamam." : "İşlem yapılamadı.");
            if (activity && answer.Accepted)
            {
                AddActivity(message);
            }
            else
            {
                Say(message, answer.Accepted ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            return answer.Accepted;
        }
        catch (Exception exception) when (IsConnectionFailure(exception))
        {
            Say(FailureMessage(exception), MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// OperationCanceledException is included, so requests cut short by Exit's cancellation are
    /// handled like a lost connection.
    /// </summary>
    private static bool IsConnectionFailure(Exception exception) => exception is
        BridgeControlRequestException or TimeoutException or IOException
        or ObjectDisposedException or OperationCanceledException
        or BridgeControlProtocolException;

    /// <summary>
    /// A request error carries the service's own message; every other failure gets the generic
    /// unreachable text.
    /// </summary>
    private static string FailureMessage(Exception exception) => exception switch
    {
        BridgeControlRequestException requestException => requestException.Error.Message,
        _ => "Bridge hizmetine ulaşılamadı. Biraz sonra yeniden deneyin."
    };

    /// <summary>
    /// No is the default button, so pressing Enter does not confirm a stop, restart, unpair or
    /// update.
    /// </summary>
    private bool Ask(string question) =>
        MessageBox.Show(this, question, "DraviLin Bridge", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
        == MessageBoxResult.Yes;

    /// <summary>
    /// The window owns the dialog only while it is visible; from the tray alone the dialog is shown
    /// without an owner.
    /// </summary>
    private void Say(string message, MessageBoxImage image)
    {
        if (IsVisible)
        {
            MessageBox.Show(this, message, "DraviLin Bridge", MessageBoxButton.OK, image);
        }
        else
        {
            MessageBox.Show(message, "DraviLin Bridge", MessageBoxButton.OK, image);
        }
    }

    /// <summary>
    /// Closing only hides the window to the tray; Exit sets _exiting first so that its own Close
    /// goes through.
    /// </summary>
    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting)
        {
            return;
        }
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Minimizing also hides the window, leaving only the tray icon; Open restores the normal
    /// state.
    /// </summary>
    private void OnStateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
    }

    private void OnTrayDoubleClick(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => Open(false));
    }

    private void OnTrayOpenClick(object sender, RoutedEventArgs e) => Open(false);

    private void OnTrayShowLogsClick(object sender, RoutedEventArgs e)
    {
        Open(false);
        // Selecting the logs tab after opening lets the next timer tick load the log tail.
        LogsTab.IsSelected = true;
    }

    private void OnTrayCloseClick(object sender, RoutedEventArgs e) => Exit();

    /// <summary>
    /// Order matters. _exiting lets Close pass OnWindowClosing, and cancelling the token ends the
    /// controller loop and the show-request thread. The tray icon is disposed before shutdown so it
    /// does not remain in the notification area.
    /// </summary>
    private void Exit()
    {
        _exiting = true;
        _logRefresh.Stop();
        _closing.Cancel();
        TrayIcon.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
