/*
 * Runs the tray window's dashboard: it ties the injected services to the window's controls and to
 * a tray icon, and shows connection, print-job, update and service-switch state. The Loaded event
 * runs Initialize once. Initialize loads configuration into the controls, subscribes to service
 * events, starts the heartbeat, job polling and the notification connection, fills the printer
 * list and starts a five-second refresh timer. Handlers that may run off the UI thread go through
 * the Dispatcher before they touch controls, and the job counters change only through Interlocked.
 * Balloons share one timestamp and one debounce timer. CleanupAsync is the single teardown,
 * guarded by _isDisposed, and runs before logout, before the move to the login window and before
 * exit.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DraviLin.Bridge.Views
{
    public partial class EnhancedTrayWindow : Window
    {
        /// <summary>
        /// Injected collaborators are assigned once in the constructor. CleanupAsync stops the
        /// device heartbeat, resets the print-job session and disconnects the notification service.
        /// </summary>
        private readonly Services.ConfigurationService _configService;
        private readonly Services.AuthenticationService _authService;
        private readonly Services.DeviceMonitorService _deviceService;
        private readonly Services.PrintJobService _printJobService;
        private readonly Services.NotificationService _notificationService;
        private readonly Services.LoggingService _loggingService;
        private readonly Services.UpdateService _updateService;
        private readonly Services.LocalNodeSupportExportService _supportExportService;
        private readonly Services.HybridEdgeManagedLanGatewayStatusProvider _managedLanGatewayStatusProvider;
        private readonly EscPos.IRawPrintTransport _rawPrintTransport;
        /// <summary>
        /// Drives UpdateUI every five seconds. The constructor creates it stopped. Initialize
        /// starts it only after StartServices, and CleanupAsync stops it.
        /// </summary>
        private readonly DispatcherTimer _uiUpdateTimer;
        /// <summary>
        /// Feed bound to RecentActivityList, newest item first. AddActivity keeps it at no more
        /// than 50 entries.
        /// </summary>
        private readonly ObservableCollection<ActivityItem> _activities;
        /// <summary>
        /// Set before the window closes for logout or for a required re-login, so OnWindowClosing
        /// really closes instead of hiding to the tray. OnWindowClosing clears it again on that
        /// path.
        /// </summary>
        private bool _isLoggingOut = false;
        /// <summary>
        /// Bound to PrintersGrid. LoadPrinters clears it and rebuilds it from the installed
        /// printers.
        /// </summary>
        private readonly ObservableCollection<PrinterInfo> _printers;
        /// <summary>
        /// Volatile because the background task in RefreshPrintQueueCounts reads it. CleanupAsync
        /// sets it and nothing clears it, so after cleanup the refresh tick, balloons, queue-count
        /// writes and switch notices all stop.
        /// </summary>
        private volatile bool _isDisposed = false;
        /// <summary>
        /// Holds the last value passed to UpdateConnectionStatus. RefreshConnectionUi reads it only
        /// when the authentication state is neither AuthRequired nor Backoff.
        /// </summary>
        private bool _hasConnectivityIssue = false;
        /// <summary>
        /// Message and retry time from the latest authentication event. They are written before the
        /// UI refresh is queued, so BuildBackoffMessage always sees the newest pair.
        /// </summary>
        private string? _authStatusMessage;
        private DateTimeOffset? _authRetryAtUtc;
        /// <summary>
        /// An int so Interlocked.Exchange can let only one HandleAuthenticationRequiredAsync run: 0
        /// means idle, 1 means started. It returns to 0 only when that transition throws.
        /// </summary>
        private int _authNavigationStarted;
        /// <summary>
        /// True while LoadConfiguration writes the checkboxes, so their change handlers do not
        /// write the same values back to configuration or the registry.
        /// </summary>
        private bool _isLoadingConfiguration;
        /// <summary>
        /// True while the exit message box is open. It blocks a second exit, cancels other close
        /// requests, and stops minimize from hiding the window under the dialog.
        /// </summary>
        private bool _exitConfirmationOpen;
        /// <summary>
        /// Set once the user confirms exit, so OnWindowClosing lets the window close instead of
        /// hiding it. It is cleared if the exit path throws.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// Five-minute retry timer for a blocked service switch. It is null whenever no retry loop
        /// is running.
        /// </summary>
        private DispatcherTimer _switchRetryTimer;
        /// <summary>
        /// True once the user started the switch from the tray item or the card. Only then does a
        /// blocked switch get automatic retries, and only then does the banner leave out the retry
        /// hint.
        /// </summary>
        private bool _switchStartedFromTray;
        /// <summary>
        /// Last switch notice shown. ShowSwitchNotice skips a notice whose text matches it exactly
        /// (ordinal comparison).
        /// </summary>
        private string _switchNotice;
        private bool _switchCardBalloonShown;                    // the balloon currently on screen is the special card itself, so its click is what starts the conversion. A later bubble clears it.
        /// <summary>
        /// Job counters are raised with Interlocked.Increment from event handlers. They are read
        /// with CompareExchange(ref x, 0, 0), which returns the current value atomically and never
        /// changes it, because a stored 0 would be replaced by 0.
        /// </summary>
        private int _totalJobs;
        private int _successfulJobs;
        private int _failedJobs;

        /// <summary>
        /// The constructor only stores services, attaches the tooltip, binds the two collections
        /// and creates the refresh timer without starting it. All service work waits until the
        /// window has loaded.
        /// </summary>
        public EnhancedTrayWindow(
            Services.ConfigurationService configService,
            Services.AuthenticationService authService,
            Services.DeviceMonitorService deviceService,
            Services.PrintJobService printJobService,
            Services.NotificationService notificationService,
            Services.LoggingService loggingService,
            Services.UpdateService updateService,
            Services.LocalNodeSupportExportService supportExportService,
            Services.HybridEdgeManagedLanGatewayStatusProvider managedLanGatewayStatusProvider,
            EscPos.IRawPrintTransport rawPrintTransport)
        {
            // Must come first, because the lines below use controls from the markup such as
            // TrayIcon, RecentActivityList and PrintersGrid.
            InitializeComponent();

            _configService = configService;
            _authService = authService;
            _deviceService = deviceService;
            _printJobService = printJobService;
            _notificationService = notificationService;
            _loggingService = loggingService;
            _updateService = updateService;
            _supportExportService = supportExportService;
            _managedLanGatewayStatusProvider = managedLanGatewayStatusProvider;
            _rawPrintTransport = rawPrintTransport;
            // When the tray tooltip fails to open, the exception type and message are logged as a
            // warning instead of being thrown.
            BridgeTrayToolTip.Attach(
                TrayIcon,
                exception => _loggingService.LogWarning($"The tray's tooltip could not open; the next one is new. {exception.GetType().Name}: {exception.Message}"));

            _activities = new ObservableCollection<ActivityItem>();
            _printers = new ObservableCollection<PrinterInfo>();

            RecentActivityList.ItemsSource = _activities;
            PrintersGrid.ItemsSource = _printers;

            _uiUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _uiUpdateTimer.Tick += UpdateUI;

            // Initialization waits for the Loaded event, so the services start only once the
            // window and its tray icon exist.
            Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// Unsubscribes itself before doing anything else, so a repeated Loaded event cannot run
        /// Initialize and start the services a second time.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnWindowLoaded;
            Initialize();
        }

        /// <summary>
        /// Show followed at once by Hide gives the window its first show without leaving it on
        /// screen. ShowActivated false keeps that brief show from taking focus. ShowBridgeWindow
        /// sets it back to true.
        /// </summary>
        public void StartMinimizedToTray()
        {
            ShowActivated = false;
            WindowState = WindowState.Minimized;
            Show();
            Hide();
        }

        /// <summary>
        /// Async void, so every failure is caught here and reported in the feed and the status
        /// display. The order matters: controls are filled first, then handlers are attached so
        /// that events raised while StartServices connects reach the window, and only then do
        /// printers load and the refresh timer start.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                LoadConfiguration();
                SetupEventHandlers();
                // Not awaited, so a slow update check cannot delay startup. The called method
                // catches its own exceptions, so the discarded task cannot fault unobserved.
                _ = InitializeUpdateNotificationsAsync();

                // Awaited without ConfigureAwait, so the following lines resume on the UI thread
                // and may touch controls directly.
                await StartServices();
                LoadPrinters();

                _uiUpdateTimer.Start();
                RefreshConnectionUi();

                // The tray menu item appears only when the switch offer is enabled and a desktop
                // switch instance exists. Otherwise it is collapsed.
                SwitchToServiceMenuItem.Visibility = Services.BridgeServiceSwitch.OfferEnabled && Services.BridgeServiceSwitch.Desktop != null
                    ? Visibility.Visible : Visibility.Collapsed;

                AddActivity("✅", "Bridge başlatıldı");
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Initialize error", ex);
                AddActivity("❌", $"Başlatma hatası: {ex.Message}");
                UpdateConnectionStatus(false);
            }
        }

        /// <summary>
        /// ConfigureAwait(false) is enough here, because the continuation only logs and never
        /// touches a control.
        /// </summary>
        private async Task InitializeUpdateNotificationsAsync()
        {
            try
            {
                await _updateService.InitializeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Update notification initialization failed", ex);
            }
        }

        private void LoadConfiguration()
        {
            // Raised before the checkboxes are set, because setting IsChecked fires
            // OnStartWithWindowsChanged and OnMinimizeToTrayChanged.
            _isLoadingConfiguration = true;
            var config = _configService.GetConfiguration();

            BusinessNameText.Text = config.BusinessName ?? "RenbeVex Restaurant";
            // A missing DeviceId is shown as "Not registered", not as an empty field.
            DeviceIdText.Text = config.DeviceId?.ToString() ?? "Not registered";

            if (config.BusinessId != null)
            {
                BusinessText.Text = $"{config.BusinessName ?? "RenbeVex"} (ID: {config.BusinessId})";
            }
            else
            {
                BusinessText.Text = "Business not configured";
            }

            if (!string.IsNullOrEmpty(config.ApiUrl))
            {
                bool isDev = config.ApiUrl.Contains("localhost");
                EnvironmentText.Text = isDev ? "Geliştirme Ortamı" : "Canlı Ortam";
            }
            else
            {
                EnvironmentText.Text = "Yapılandırılmamış";
            }

            VersionText.Text = Services.BridgeRuntimeVersion.DisplayValue;
            StartWithWindowsCheckBox.IsChecked = config.StartWithWindows;
            MinimizeToTrayCheckBox.IsChecked = config.MinimizeToTray;
            // Shows the gateway status at once instead of waiting for the first refresh tick.
            RefreshManagedLanGatewayStatus();
            _isLoadingConfiguration = false;

            // Runs after the guard is cleared, because window geometry does not trigger the
            // checkbox handlers.
            RestoreWindowState(config);
        }

        /// <summary>
        /// Size is applied only when both values are stored and each is above 100. For example, a
        /// stored 80 x 600 is ignored as a whole. Position is applied only when the stored top-left
        /// corner falls in some screen's working area, with 50 units of slack above and to the left
        /// and exclusive right and bottom edges. On a screen whose area starts at 0, a left of -30
        /// is accepted and -60 is rejected.
        /// </summary>
        private void RestoreWindowState(Services.Configuration config)
        {
            if (config.WindowWidth.HasValue && config.WindowHeight.HasValue)
            {
                if (config.WindowWidth.Value > 100 && config.WindowHeight.Value > 100)
                {
                    Width = config.WindowWidth.Value;
                    Height = config.WindowHeight.Value;
                }
            }

            if (config.WindowLeft.HasValue && config.WindowTop.HasValue)
            {
                double left = config.WindowLeft.Value;
                double top = config.WindowTop.Value;

                bool onScreen = false;
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    var workingArea = screen.WorkingArea;
                    if (left >= workingArea.Left - 50 && left < workingArea.Right &&
                        top >= workingArea.Top - 50 && top < workingArea.Bottom)
                    {
                        onScreen = true;
                        break;
                    }
                }

                if (onScreen)
                {
                    Left = left;
                    Top = top;
                    // Manual placement keeps the window's startup location setting from overriding
                    // the restored Left and Top.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                }
            }

            // Applied last, so the normal bounds set above stay as the size the window returns to
            // when it is restored.
            if (config.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// The window values are captured into locals first, so the update lambda uses fixed values
        /// instead of reading the window's properties. Bounds are written only in the Normal state,
        /// so a maximized or minimized window keeps the last normal bounds. The maximized flag is
        /// always written, and a minimized window records false. A failure is only logged at debug
        /// level.
        /// </summary>
        private void SaveWindowState()
        {
            try
            {
                var currentState = WindowState;
                var currentLeft = Left;
                var currentTop = Top;
                var currentWidth = Width;
                var currentHeight = Height;

                _configService.UpdateConfiguration(config =>
                {
                    if (currentState == WindowState.Normal)
                    {
                        config.WindowLeft = currentLeft;
                        config.WindowTop = currentTop;
                        config.WindowWidth = currentWidth;
                        config.WindowHeight = currentHeight;
                    }
                    config.WindowMaximized = currentState == WindowState.Maximized;
                });
            }
            catch (Exception ex)
            {
                _loggingService.LogDebug($"Failed to save window state: {ex.Message}");
            }
        }

        /// <summary>
        /// Must stay the mirror of UnsubscribeEventHandlers. The BridgeAutoServiceSwitch events are
        /// static and hold this window until they are removed. An announcement already raised
        /// before this subscription is replayed at the end, so it is not lost.
        /// </summary>
        private void SetupEventHandlers()
        {
            _printJobService.JobReceived += OnJobReceived;
            _printJobService.JobCompleted += OnJobCompleted;
            _printJobService.JobFailed += OnJobFailed;
            _printJobService.ConnectivityChanged += OnPrintServiceConnectivityChanged;
            _printJobService.QueueCapacityWarning += OnQueueCapacityWarning;

            _authService.AuthenticationStateChanged += OnAuthenticationStateChanged;

            _notificationService.NotificationReceived += OnNotificationReceived;
            _notificationService.ConnectionStateChanged += OnSignalRConnectionChanged;
            _notificationService.OrderCreated += OnOrderCreated;
            _notificationService.DetailedConnectionStateChanged += OnDetailedSignalRConnectionChanged;

            _updateService.OnUpdateAvailable += OnUpdateAvailable;

            // The desktop switch may be absent. Its StatusChanged event is attached only when an
            // instance exists.
            if (Services.BridgeServiceSwitch.Desktop is { } serviceSwitch)
                serviceSwitch.StatusChanged += OnSwitchStatusChanged;

            Services.BridgeAutoServiceSwitch.Announced += OnAutomaticSwitchAnnounced;
            Services.BridgeAutoServiceSwitch.CardOffered += OnSwitchCardOffered;
            TrayIcon.TrayBalloonTipClicked += OnTrayBalloonTipClicked;
            // Replays an announcement that was published before this window subscribed to
            // Announced.
            if (Services.BridgeAutoServiceSwitch.Announcement is { } announcement)
                OnAutomaticSwitchAnnounced(announcement);
        }

        /// <summary>
        /// Called from CleanupAsync so that no service event reaches a torn-down window. Removing a
        /// handler that is not attached is a no-op in C#, so calling this more than once does no
        /// harm.
        /// </summary>
        private void UnsubscribeEventHandlers()
        {
            _printJobService.JobReceived -= OnJobReceived;
            _printJobService.JobCompleted -= OnJobCompleted;
            _printJobService.JobFailed -= OnJobFailed;
            _printJobService.ConnectivityChanged -= OnPrintServiceConnectivityChanged;
            _printJobService.QueueCapacityWarning -= OnQueueCapacityWarning;

            _authService.AuthenticationStateChanged -= OnAuthenticationStateChanged;

            _notificationService.NotificationReceived -= OnNotificationReceived;
            _notificationService.ConnectionStateChanged -= OnSignalRConnectionChanged;
            _notificationService.OrderCreated -= OnOrderCreated;
            _notificationService.DetailedConnectionStateChanged -= OnDetailedSignalRConnectionChanged;

            _updateService.OnUpdateAvailable -= OnUpdateAvailable;

            if (Services.BridgeServiceSwitch.Desktop is { } serviceSwitch)
                serviceSwitch.StatusChanged -= OnSwitchStatusChanged;

            Services.BridgeAutoServiceSwitch.Announced -= OnAutomaticSwitchAnnounced;
            Services.BridgeAutoServiceSwitch.CardOffered -= OnSwitchCardOffered;
            TrayIcon.TrayBalloonTipClicked -= OnTrayBalloonTipClicked;
        }

        /// <summary>
        /// Starts the heartbeat and job polling and then awaits the notification connection. The
        /// resulting ConnectionState decides the status: Ready, PollingOnly and Connected all count
        /// as connected, with Connected adding a warning that joining the notification group
        /// failed, and every other state counts as disconnected. Exceptions are logged and shown as
        /// disconnected and are not rethrown.
        /// </summary>
        private async Task StartServices()
        {
            try
            {
                _deviceService.StartHeartbeat(15);
                AddActivity("🔄", "Heartbeat başlatıldı");

                _printJobService.StartPolling(3000);
                AddActivity("🖨️", "Yazıcı servisi başlatıldı");

                AddActivity("📡", "SignalR bağlanıyor...");
                await _notificationService.ConnectAsync();

                var connectionState = _notificationService.ConnectionState;
                if (connectionState == Services.SignalRConnectionState.Ready)
                {
                    AddActivity("✅", "SignalR bağlantısı kuruldu ve bildirimler aktif");
                    UpdateConnectionStatus(true);
                }
                else if (connectionState == Services.SignalRConnectionState.PollingOnly)
                {
                    AddActivity("OK", "Bridge eşleştirmesi etkin; yazdırma işleri düzenli aralıklarla alınıyor");
                    UpdateConnectionStatus(true);
                }
                else if (connectionState == Services.SignalRConnectionState.Connected)
                {
                    AddActivity("⚠️", "SignalR bağlı ama bildirim grubu katılımı başarısız - bildirimler gelmeyebilir");
                    UpdateConnectionStatus(true);
                }
                else
                {
                    AddActivity("❌", "SignalR bağlantısı kurulamadı");
                    UpdateConnectionStatus(false);
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Service start error", ex);
                AddActivity("❌", $"Servis başlatma hatası: {ex.Message}");
                UpdateConnectionStatus(false);
            }
        }

        /// <summary>
        /// Rebuilds the printer grid from the installed printers. The status column is always the
        /// fixed ready text and is not queried. The list is cleared before enumeration, so a
        /// failure partway through leaves only the printers added so far.
        /// </summary>
        private void LoadPrinters()
        {
            _printers.Clear();

            try
            {
                // A new PrinterSettings object starts out pointing at the system default printer,
                // so its name marks which row is the default.
                var defaultPrinterName = new System.Drawing.Printing.PrinterSettings().PrinterName;

                foreach (string printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    _printers.Add(new PrinterInfo
                    {
                        Name = printerName,
                        IsDefault = printerName == defaultPrinterName,
                        Port = GetPrinterPort(printerName),
                        Status = "Hazır"
                    });
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Error loading printers", ex);
            }
        }

        /// <summary>
        /// Reads the printer's port through a WMI WQL query. Backslashes are doubled before quotes
        /// are escaped, because the reverse order would double the backslash just added for a
        /// quote. For example, a name written as srv\Bar's becomes srv\\Bar\'s. The first non-empty
        /// PortName is returned. No match, an empty port or any error gives "Unknown".
        /// </summary>
        private string GetPrinterPort(string printerName)
        {
            try
            {
                var escapedName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT PortName FROM Win32_Printer WHERE Name = '{escapedName}'");
                foreach (System.Management.ManagementObject printer in searcher.Get())
                {
                    var port = printer["PortName"]?.ToString();
                    if (!string.IsNullOrEmpty(port))
                    {
                        return port;
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogDebug($"Could not get printer port for {printerName}: {ex.Message}");
            }
            return "Unknown";
        }

        /// <summary>
        /// Tick handler for the five-second timer. RefreshConnectionUi runs first, so the tooltip
        /// built below uses the StatusText it has just set. The queue-count refresh starts a
        /// background task and returns at once. Logs are reloaded, 50 lines at a time, only while
        /// auto-scroll is checked. Any error is logged at debug level so that one bad tick does not
        /// affect the next.
        /// </summary>
        private void UpdateUI(object? sender, EventArgs e)
        {
            if (_isDisposed) return;

            try
            {
                RefreshConnectionUi();
                RefreshManagedLanGatewayStatus();

                var metrics = _deviceService.GetCurrentMetrics();
                // ProgressBar.Value is a double, so the CPU figure is converted. The text shows it
                // with one decimal, for example "12.3%".
                CpuProgressBar.Value = (double)metrics.CpuUsage;
                CpuUsageText.Text = $"{metrics.CpuUsage:F1}%";
                MemoryProgressBar.Value = metrics.MemoryUsagePercent;
                MemoryUsageText.Text = $"{metrics.AvailableMemoryMb} MB";

                RefreshPrintQueueCounts();

                LastUpdateText.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";

                var status = StatusText.Text ?? "Bilinmiyor";
                // Atomic reads of counters that event handlers may change on other threads.
                var totalJobs = Interlocked.CompareExchange(ref _totalJobs, 0, 0);
                var failedJobs = Interlocked.CompareExchange(ref _failedJobs, 0, 0);
                var businessName = _configService.GetConfiguration().BusinessName ?? "RenbeVex";
                // The result reads like "… - Bağlı" followed by a second line with the business
                // name, the total job count and the failed count in brackets, for example 12 and
                // 1.
                TrayIcon.ToolTipText = $"DraviLin Bridge - {status}\n{businessName} | İş: {totalJobs} (Hata: {failedJobs})";

                if (AutoScrollCheckBox.IsChecked == true)
                {
                    var logs = _loggingService.GetLatestLogs(50);
                    LogsTextBox.Text = logs;
                    LogsTextBox.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogDebug($"UpdateUI error: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses Invoke, not BeginInvoke, so the flag and the display are both updated before the
        /// caller goes on, whichever thread it called from.
        /// </summary>
        private void UpdateConnectionStatus(bool connected)
        {
            Dispatcher.Invoke(() =>
            {
                _hasConnectivityIssue = !connected;
                RefreshConnectionUi();
            });
        }

        /// <summary>
        /// Re-enters itself on the UI thread when called from elsewhere. States take precedence in
        /// this order: AuthRequired (red) over Backoff (orange) over the connectivity flag (red)
        /// over connected (green). The two authentication branches return early, so while either
        /// lasts, the connectivity flag has no effect on the display.
        /// </summary>
        private void RefreshConnectionUi()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RefreshConnectionUi);
                return;
            }

            var authState = _authService.CurrentState;

            if (authState == Services.BridgeAuthenticationState.AuthRequired)
            {
                var authMessage = string.IsNullOrWhiteSpace(_authStatusMessage)
                    ? "Oturum sona erdi. Yeniden giriş gerekli."
                    : _authStatusMessage!;

                ApiStatusIndicator.Background = System.Windows.Media.Brushes.Red;
                StatusText.Text = "Giriş Gerekli";
                ConnectionStatusText.Text = authMessage;
                OfflineBannerText.Text = authMessage;
                OfflineBanner.Visibility = Visibility.Visible;
                return;
            }

            if (authState == Services.BridgeAuthenticationState.Backoff)
            {
                var backoffMessage = BuildBackoffMessage();

                ApiStatusIndicator.Background = System.Windows.Media.Brushes.Orange;
                StatusText.Text = "Beklemede";
                ConnectionStatusText.Text = backoffMessage;
                OfflineBannerText.Text = backoffMessage;
                OfflineBanner.Visibility = Visibility.Visible;
                return;
            }

            if (_hasConnectivityIssue)
            {
                ApiStatusIndicator.Background = System.Windows.Media.Brushes.Red;
                StatusText.Text = "Bağlantı Kesildi";
                ConnectionStatusText.Text = "Bağlantı: Kopuk";
                OfflineBannerText.Text = "Sunucu bağlantısı kesildi. Yeniden bağlanmaya çalışılıyor...";
                OfflineBanner.Visibility = Visibility.Visible;
            }
            else
            {
                ApiStatusIndicator.Background = System.Windows.Media.Brushes.LightGreen;
                StatusText.Text = "Bağlı";
                ConnectionStatusText.Text = "Bağlantı: Aktif";
                // Only the banner is hidden. Its last text stays in place until a later branch
                // writes it again.
                OfflineBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the backoff text from the stored message and retry time. With a retry 2.3 seconds
        /// away, Math.Ceiling gives 3, so the result is the stored message followed by the 3-second
        /// remainder, or the default wording with 3 seconds if there is no message. Once the retry
        /// time has passed or is missing, the stored message, or the default, is returned without a
        /// countdown.
        /// </summary>
        private string BuildBackoffMessage()
        {
            if (_authRetryAtUtc.HasValue)
            {
                var remaining = _authRetryAtUtc.Value - DateTimeOffset.UtcNow;
                if (remaining > TimeSpan.Zero)
                {
                    var seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
                    if (!string.IsNullOrWhiteSpace(_authStatusMessage))
                    {
                        return $"{_authStatusMessage} Kalan sure: {seconds} sn.";
                    }

                    return $"Oturum geçici olarak beklemeye alındı. {seconds} saniye sonra yeniden denenecek.";
                }
            }

            return _authStatusMessage ?? "Oturum geçici olarak beklemeye alındı.";
        }

        /// <summary>
        /// Stores the event's message and retry time on the raising thread, then queues the UI work
        /// with BeginInvoke, so the raiser never waits on the UI. Backoff adds a feed entry and a
        /// warning balloon. AuthRequired does the same and also starts the move to the login
        /// window. Authenticated adds a feed entry only when a message is present. Any other state
        /// only refreshes the status display.
        /// </summary>
        private void OnAuthenticationStateChanged(object? sender, Services.AuthenticationStateChangedEventArgs e)
        {
            _authStatusMessage = e.Message;
            _authRetryAtUtc = e.RetryAtUtc;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshConnectionUi();

                switch (e.State)
                {
                    case Services.BridgeAuthenticationState.Backoff:
                        {
                            var summary = BuildBackoffMessage();
                            AddActivity("!", summary);
                            ShowBalloonTipSafe("Bridge oturumu beklemede", summary, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
                            break;
                        }
                    case Services.BridgeAuthenticationState.AuthRequired:
                        {
                            var message = string.IsNullOrWhiteSpace(e.Message)
                                ? "Oturum sona erdi. Yeniden giriş gerekli."
                                : e.Message!;
                            AddActivity("!", message);
                            ShowBalloonTipSafe("Bridge oturumu sona erdi", message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
                            // Not awaited. The Interlocked guard inside makes repeated
                            // AuthRequired events start the transition only once.
                            _ = HandleAuthenticationRequiredAsync(message);
                            break;
                        }
                    case Services.BridgeAuthenticationState.Authenticated:
                        if (!string.IsNullOrWhiteSpace(e.Message))
                        {
                            AddActivity("i", e.Message!);
                        }
                        break;
                }
            }));
        }

        /// <summary>
        /// Exchange returns the previous value, so a result of 1 means another transition already
        /// started and this call returns. The flow is: mark logging out so the Close below is not
        /// turned into a hide, tear everything down, then show the login window with the message.
        /// On failure the guard returns to 0, so a later event or Reconnect can try again.
        /// </summary>
        private async Task HandleAuthenticationRequiredAsync(string message)
        {
            if (Interlocked.Exchange(ref _authNavigationStarted, 1) == 1)
            {
                return;
            }

            try
            {
                _isLoggingOut = true;
                await CleanupAsync();

                // GetRequiredService throws when the window type is not registered, and the catch
                // below handles that. A null result here comes only from a missing service
                // provider.
                var loginWindow = App.ServiceProvider?.GetRequiredService<EnhancedLoginWindow>();
                if (loginWindow == null)
                {
                    MessageBox.Show("Bridge oturumu güvenli biçimde kapatılamadı. Uygulamayı kapatıp yeniden açın.", "Bridge Hatası",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                loginWindow.Show();
                loginWindow.Activate();
                loginWindow.ShowLoginMessage(message);
                Close();
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Authentication required transition error", ex);
                Interlocked.Exchange(ref _authNavigationStarted, 0);
            }
        }

        /// <summary>
        /// Synchronous Invoke lets any thread call this and keeps entries in the order the calls
        /// are made. The newest entry goes to index 0 with the local time as HH:mm:ss. With 50
        /// entries already present, inserting one more removes the entry that has moved to index
        /// 50.
        /// </summary>
        private void AddActivity(string icon, string message)
        {
            Dispatcher.Invoke(() =>
            {
                _activities.Insert(0, new ActivityItem
                {
                    Icon = icon,
                    Message = message,
                    Time = DateTime.Now.ToString("HH:mm:ss")
                });

                while (_activities.Count > 50)
                {
                    _activities.RemoveAt(_activities.Count - 1);
                }
            });
        }

        /// <summary>
        /// Counts the job before updating the labels. A null Job leaves only "#" after the text.
        /// </summary>
        private void OnJobReceived(object? sender, Services.PrintJobEventArgs e)
        {
            Interlocked.Increment(ref _totalJobs);
            UpdateJobCounters();
            var icon = "📥";
            AddActivity(icon, $"Yazdırma işi alındı: #{e.Job?.Id}");
        }

        /// <summary>
        /// Unlike a received job, a completed job also shows a balloon, which may be folded into
        /// the debounce count.
        /// </summary>
        private void OnJobCompleted(object? sender, Services.PrintJobEventArgs e)
        {
            Interlocked.Increment(ref _successfulJobs);
            UpdateJobCounters();
            var icon = "✅";
            AddActivity(icon, $"Yazdırma tamamlandı: #{e.Job?.Id}");
            var balloonTitle = "Yazdırma Tamamlandı";
            ShowBalloonTipSafe(balloonTitle, $"İş #{e.Job?.Id} başarıyla yazdırıldı", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        /// <summary>
        /// The error message from the event is added to the balloon text. Throttling may replace
        /// that balloon with a count only.
        /// </summary>
        private void OnJobFailed(object? sender, Services.PrintJobEventArgs e)
        {
            Interlocked.Increment(ref _failedJobs);
            UpdateJobCounters();
            var icon = "❌";
            AddActivity(icon, $"Yazdırma hatası: #{e.Job?.Id}");
            var balloonTitle = "Yazdırma Hatası";
            ShowBalloonTipSafe(balloonTitle, $"İş #{e.Job?.Id} yazdırılamadı: {e.ErrorMessage}", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error);
        }

        /// <summary>
        /// These three fields are only touched inside dispatcher callbacks in ShowBalloonTipSafe
        /// and OnSwitchCardOffered, so only the UI thread uses them.
        /// </summary>
        private DateTime _lastBalloonTime = DateTime.MinValue;
        private int _pendingBalloonCount;
        private DispatcherTimer? _balloonDebounceTimer;

        /// <summary>
        /// Throttles balloons to one every three seconds. Example: a balloon at 0 s is shown; calls
        /// at 1 s and 2 s raise the count to 2 and start the timer at 1 s; at 4 s it shows a
        /// summary for 2 new notifications and resets the timestamp to 4 s, so a call at 5 s is
        /// also held back. Deferred titles and texts are dropped, and only their count is shown.
        /// The very first call always shows, because the timestamp starts at DateTime.MinValue.
        /// </summary>
        private void ShowBalloonTipSafe(string title, string message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon icon)
        {
            try
            {
                if (TrayIcon == null || _isDisposed) return;

                Dispatcher.BeginInvoke(() =>
                {
                    var now = DateTime.UtcNow;
                    if ((now - _lastBalloonTime).TotalSeconds < 3)
                    {
                        _pendingBalloonCount++;
                        // The timer is created lazily, once, and reused. Its handler reads the
                        // fields at tick time. CleanupAsync stops it and sets it to null, and
                        // after that _isDisposed stops any new balloon before it gets here.
                        if (_balloonDebounceTimer == null)
                        {
                            _balloonDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                            _balloonDebounceTimer.Tick += (_, _) =>
                            {
                                _balloonDebounceTimer.Stop();
                                var count = _pendingBalloonCount;
                                _pendingBalloonCount = 0;
                                _lastBalloonTime = DateTime.UtcNow;
                                // A later bubble replaces the special card, so that card no longer decides what its click does.
                                if (count > 0 && TrayIcon != null && !_isDisposed)
                                {
                                    _switchCardBalloonShown = false;
                                    TrayIcon.ShowBalloonTip("DraviLin Bridge", $"{count} yeni bildirim", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                                }
                            };
                        }
                        // A timer that is already running keeps its original deadline. Later calls
                        // only add to the count and do not push the summary back.
                        if (!_balloonDebounceTimer.IsEnabled)
                            _balloonDebounceTimer.Start();
                    }
                    else
                    {
                        _lastBalloonTime = now;
                        _pendingBalloonCount = 0;
                        // A later bubble replaces the special card, so that card no longer decides what its click does.
                        _switchCardBalloonShown = false;
                        TrayIcon.ShowBalloonTip(title, message, icon);
                    }
                });
            }
            catch (Exception ex)
            {
                _loggingService.LogDebug($"ShowBalloonTip error: {ex.Message}");
            }
        }

        // The unfinished-print count is read off the UI thread, at most one refresh at a time; "-" is shown while no count is known.
        private int _printQueueRefreshRunning;

        /// <summary>
        /// Exchange sets the flag and returns its old value, so a tick that arrives while a read is
        /// still running is dropped instead of queued. The read runs on the thread pool so the UI
        /// thread never waits for it. Results are written through Dispatcher.InvokeAsync. The
        /// finally block clears the flag even after an error, so the next tick can try again.
        /// </summary>
        private void RefreshPrintQueueCounts()
        {
            if (Interlocked.Exchange(ref _printQueueRefreshRunning, 1) == 1)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    int? queued;
                    try
                    {
                        queued = await ReadUnfinishedPrintCountAsync().ConfigureAwait(false);
                        // The spool count comes from the device service's last reading and is not
                        // measured here.
                        var spooled = _deviceService.LastPrintSpoolCount;

                        await Dispatcher.InvokeAsync(() =>
                        {
                            // The window may have been torn down while the read was running, so
                            // nothing is written after cleanup.
                            if (_isDisposed)
                                return;

                            QueueSizeText.Text = queued?.ToString() ?? "-";
                            // Capped at the bar's Maximum, while the text next to it still shows
                            // the full count.
                            SpoolProgressBar.Value = Math.Min(spooled, SpoolProgressBar.Maximum);
                            SpoolCountText.Text = $"{spooled} iş";
                        });
                    }
                    catch (Exception ex)
                    {
                        _loggingService.LogDebug($"Print queue counts error: {ex.Message}");
                    }
                }
                finally
                {
                    Volatile.Write(ref _printQueueRefreshRunning, 0);
                }
            });
        }

        // Unfinished cloud prints: those still queued in this session plus the ledger's pending and executing jobs.
        private async Task<int?> ReadUnfinishedPrintCountAsync()
        {
            // Without a health reader the session count alone is returned, and a null there shows
            // as "-". With a reader, the ledger's pending and executing counts are added, with
            // missing keys counting as 0, and then the session count, with null as 0. Example:
            // pending 2, executing 1 and session 4 give 7.
            var sessionQueued = _printJobService.ReadUnsettledCloudPrints();
            var healthReader = App.ServiceProvider?.GetService<Services.HybridEdgeOperationalHealthSnapshotReader>();
            if (healthReader is null)
                return sessionQueued?.Needing;

            // CancellationToken.None means the read cannot be cancelled. Its exceptions reach the
            // catch in RefreshPrintQueueCounts.
            var health = await healthReader.ReadAsync(CancellationToken.None).ConfigureAwait(false);
            var counts = health.PrintJobStatusCounts;
            var ledgerQueued = counts.GetValueOrDefault("pending") + counts.GetValueOrDefault("executing");

            return ledgerQueued + (sessionQueued?.Needing ?? 0);
        }

        /// <summary>
        /// Invoke marshals the three label writes to the UI thread and waits for them. Each value
        /// is an atomic read of its counter.
        /// </summary>
        private void UpdateJobCounters()
        {
            Dispatcher.Invoke(() =>
            {
                TotalJobsText.Text = Interlocked.CompareExchange(ref _totalJobs, 0, 0).ToString();
                SuccessfulJobsText.Text = Interlocked.CompareExchange(ref _successfulJobs, 0, 0).ToString();
                FailedJobsText.Text = Interlocked.CompareExchange(ref _failedJobs, 0, 0).ToString();
            });
        }

        /// <summary>
        /// Print-service connectivity is what drives the main red or green status. The SignalR
        /// state is shown on its own indicator by OnDetailedSignalRConnectionChanged.
        /// </summary>
        private void OnPrintServiceConnectivityChanged(object? sender, bool connected)
        {
            UpdateConnectionStatus(connected);
            AddActivity(connected ? "🔗" : "🔌", connected ? "Bağlantı kuruldu" : "Bağlantı kesildi");
        }

        /// <summary>
        /// Attached and removed together with the detailed handler. All SignalR display work
        /// happens in OnDetailedSignalRConnectionChanged.
        /// </summary>
        private void OnSignalRConnectionChanged(object? sender, bool connected)
        {
        }

        /// <summary>
        /// Changes only the SignalR indicator and the feed. Connecting and Subscribing are yellow,
        /// Connected (joined but without the notification group) is orange, Ready and PollingOnly
        /// are green, Disconnected is gray and Error is red. Any other state value changes nothing.
        /// </summary>
        private void OnDetailedSignalRConnectionChanged(object? sender, Services.SignalRConnectionState state)
        {
            Dispatcher.Invoke(() =>
            {
                switch (state)
                {
                    case Services.SignalRConnectionState.Connecting:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.Yellow;
                        AddActivity("🔄", "SignalR bağlanıyor...");
                        break;

                    case Services.SignalRConnectionState.Subscribing:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.Yellow;
                        AddActivity("🔄", "Bildirim grubuna katılınıyor...");
                        break;

                    case Services.SignalRConnectionState.Connected:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.Orange;
                        AddActivity("⚠️", "SignalR bağlı ama bildirimler aktif olmayabilir");
                        break;

                    case Services.SignalRConnectionState.Ready:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.LightGreen;
                        AddActivity("✅", "Bildirimler aktif");
                        break;

                    case Services.SignalRConnectionState.PollingOnly:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.LightGreen;
                        AddActivity("OK", "Polling aktif; SignalR bu oturumda kullanılmıyor");
                        break;

                    case Services.SignalRConnectionState.Disconnected:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.Gray;
                        AddActivity("📵", "SignalR bağlantı kesildi");
                        break;

                    case Services.SignalRConnectionState.Error:
                        SignalRStatusIndicator.Background = System.Windows.Media.Brushes.Red;
                        AddActivity("❌", "SignalR bağlantı hatası - bildirimler gelmeyecek");
                        break;
                }
            });
        }

        /// <summary>
        /// The warning goes both to the feed and to a balloon. The balloon is still subject to the
        /// three-second throttle.
        /// </summary>
        private void OnQueueCapacityWarning(object? sender, Services.QueueCapacityEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                AddActivity("⚠️", e.Message);
                ShowBalloonTipSafe("Yazdırma Kuyruğu Uyarısı", e.Message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
            });
        }

        /// <summary>
        /// System messages use the warning icon and all others use the info icon. The feed entry
        /// always gets the same icon.
        /// </summary>
        private void OnNotificationReceived(object? sender, Services.NotificationEventArgs e)
        {
            AddActivity("📢", e.Message);
            ShowBalloonTipSafe(e.Title, e.Message,
                e.IsSystemMessage
                    ? Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning
                    : Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        /// <summary>
        /// New orders only add a feed entry. A missing order type shows as unknown.
        /// </summary>
        private void OnOrderCreated(object? sender, Services.OrderCreatedNotificationArgs e)
        {
            var icon = "📋";
            AddActivity(icon, $"Yeni sipariş alındı: #{e.OrderId} ({e.OrderType ?? "Bilinmiyor"})");
        }

        /// <summary>
        /// The text depends on IsPendingUpdateUrgent as it stands when the event is handled. The
        /// urgent text says the update applies by itself after 15 seconds without activity, and the
        /// other text says it applies at the first suitable moment.
        /// </summary>
        private void OnUpdateAvailable(object? sender, string version)
        {
            Dispatcher.Invoke(() =>
            {
                AddActivity("🆕", $"Yeni güncelleme mevcut: v{version}");
                UpdateStatusText.Text = _updateService.IsPendingUpdateUrgent
                    ? $"v{version} acil bir güncelleme: indirilince, 15 saniye işlem yapılmadığında kendiliğinden uygulanacak."
                    : $"v{version} güncellemesi indirilince, uygun ilk anda kendiliğinden uygulanacak; siparişler bu sırada buluttan devam eder.";
                UpdateStatusText.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Reached only after the user agrees in OnCheckUpdateClick. A false result shows a warning
        /// box and a feed entry. An exception is logged and shown as an error box.
        /// </summary>
        private async Task ApplyUpdateAsync()
        {
            try
            {
                AddActivity("⏳", "Güncelleme indiriliyor ve uygulanıyor...");
                var success = await _updateService.UpdateAndRestartAsync();
                if (!success)
                {
                    MessageBox.Show("Güncelleme uygulanamadı. Lütfen daha sonra tekrar deneyin.",
                        "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AddActivity("⚠️", "Güncelleme uygulanamadı");
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Update apply error", ex);
                MessageBox.Show($"Güncelleme sırasında bir hata oluştu: {ex.Message}",
                    "Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                AddActivity("❌", $"Güncelleme hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// While the exit dialog is open and the user has not confirmed, any close request is
        /// cancelled. With MinimizeToTray on and no logout or exit under way, closing is turned
        /// into save, hide and a tray balloon. Otherwise the state is saved, the window really
        /// closes, and the logout flag is cleared.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_exitConfirmationOpen && !_isExiting)
            {
                e.Cancel = true;
                return;
            }

            var mayCloseToTray = _configService.GetConfiguration().MinimizeToTray &&
                                 !_isLoggingOut &&
                                 !_isExiting;
            if (mayCloseToTray)
            {
                e.Cancel = true;
                SaveWindowState();
                Hide();
                ShowBalloonTipSafe("DraviLin Bridge", "Uygulama sistem tepsisinde çalışmaya devam ediyor",
                    Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
            }
            else
            {
                SaveWindowState();
                _isLoggingOut = false;
            }
        }

        /// <summary>
        /// Minimizing hides the window to the tray when configured, but not while the exit dialog
        /// is open, because OnTrayExit has just shown the window to host that dialog, and not while
        /// exiting.
        /// </summary>
        private void OnStateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized &&
                _configService.GetConfiguration().MinimizeToTray &&
                !_exitConfirmationOpen && !_isExiting)
            {
                SaveWindowState();
                Hide();
            }
        }

        /// <summary>
        /// Deferred with BeginInvoke, so the window is shown after the tray click has been handled,
        /// not in the middle of it.
        /// </summary>
        private void OnTrayDoubleClick(object? sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(ShowBridgeWindow));
        }

        /// <summary>
        /// Restores a minimized window before Show so it does not reappear minimized. ShowActivated
        /// set to true undoes the setting from StartMinimizedToTray.
        /// </summary>
        private void ShowBridgeWindow()
        {
            ShowActivated = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
        }

        private void OnTrayOpen(object? sender, RoutedEventArgs e)
        {
            OnTrayDoubleClick(sender, e);
        }

        private async void OnTrayReconnect(object? sender, RoutedEventArgs e)
        {
            try
            {
                await Reconnect();
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Tray reconnect error", ex);
                AddActivity("❌", $"Yeniden bağlantı hatası: {ex.Message}");
            }
        }

        private void OnTrayTestPrint(object? sender, RoutedEventArgs e)
        {
            TestPrint();
        }

        /// <summary>
        /// Shows the window and selects the tab at index 2 of the element named TabControl, if
        /// FindName finds one. If not, only the window is shown.
        /// </summary>
        private void OnTrayShowLogs(object? sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            if (FindName("TabControl") is System.Windows.Controls.TabControl tabControl)
                tabControl.SelectedIndex = 2;
        }

        /// <summary>
        /// Returns silently when no desktop switch exists. Removing the handler before adding it
        /// leaves exactly one subscription even when SetupEventHandlers already attached it.
        /// Marking the start as user-initiated lets a blocked result start the five-minute retries.
        /// </summary>
        private void OnTraySwitchToService(object? sender, RoutedEventArgs e)
        {
            if (Services.BridgeServiceSwitch.Desktop is not { } serviceSwitch)
                return;

            _switchStartedFromTray = true;
            ShowSwitchNotice("Bridge, bilgisayar açıldığında kimse oturum açmasa da çalışsın diye Windows hizmeti olarak kuruluyor. Açılacak Windows onayında 'Evet'e basın.");
            serviceSwitch.StatusChanged -= OnSwitchStatusChanged;
            serviceSwitch.StatusChanged += OnSwitchStatusChanged;
            serviceSwitch.Start();
        }

        // The one announcement whose bubble is a special card a click on which starts the switch. A bubble clears the card's mark (see ShowBalloonTipSafe), so a later ordinary bubble cannot inherit it.
        private void OnSwitchCardOffered(string title, string text)
        {
            // Queued on the UI thread because the offer is raised by a static event.
            Dispatcher.BeginInvoke(() =>
            {
                if (_isDisposed || TrayIcon is null)
                    return;

                AddActivity("🔁", text);
                ServiceSwitchBannerText.Text = text;
                ServiceSwitchBanner.Visibility = Visibility.Visible;
                // Stamping the throttle time makes ordinary balloons in the next three seconds
                // join the debounced summary instead of replacing the card at once.
                _lastBalloonTime = DateTime.UtcNow;
                _switchCardBalloonShown = true;
                TrayIcon.ShowBalloonTip(title, text, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
            });
        }

        // A click on the card starts the same conversion the tray item starts; a click on any other bubble is ignored here.
        private void OnTrayBalloonTipClicked(object? sender, RoutedEventArgs e)
        {
            // Any balloon click is ignored unless the flag marks the card as the balloon on screen
            // and a desktop switch exists.
            if (!_switchCardBalloonShown || Services.BridgeServiceSwitch.Desktop is not { } serviceSwitch)
                return;

            // Cleared before starting, so a second click on the same card cannot start the
            // conversion again.
            _switchCardBalloonShown = false;
            ShowBridgeWindow();
            _switchStartedFromTray = true;
            ShowSwitchNotice("Bridge, bilgisayar açıldığında kimse oturum açmasa da çalışsın diye Windows hizmeti olarak kuruluyor. Açılacak Windows onayında 'Evet'e basın.");
            serviceSwitch.StatusChanged -= OnSwitchStatusChanged;
            serviceSwitch.StatusChanged += OnSwitchStatusChanged;
            // The conversion starts through StartFromCard, not through serviceSwitch.Start as the
            // tray item does. The handler is attached just before, so the first status change is
            // seen.
            Services.BridgeAutoServiceSwitch.StartFromCard();
        }

        /// <summary>
        /// Announcements come through a static event and may be raised on any thread, so the notice
        /// is queued on the UI thread.
        /// </summary>
        private void OnAutomaticSwitchAnnounced(string notice)
        {
            Dispatcher.BeginInvoke(() => ShowSwitchNotice(notice));
        }

        /// <summary>
        /// Repeats of the same text, and any call after cleanup, are skipped. The banner always
        /// shows the notice. A balloon is added only when the window is hidden or minimized, where
        /// the banner cannot be seen.
        /// </summary>
        private void ShowSwitchNotice(string notice)
        {
            if (_isDisposed || string.Equals(notice, _switchNotice, StringComparison.Ordinal))
                return;

            _switchNotice = notice;
            AddActivity("🔁", notice);
            ServiceSwitchBannerText.Text = notice;
            ServiceSwitchBanner.Visibility = Visibility.Visible;

            if (!IsVisible || WindowState == WindowState.Minimized)
                ShowBalloonTipSafe("Windows hizmeti", notice, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        /// <summary>
        /// The banner text changes only if the banner is already visible. A non-final state shows
        /// the installation prompt with the status message on a new line. A final blocked state the
        /// user did not start adds a hint to retry from the tray. Any other final state shows the
        /// message alone. A retry loop starts only for a blocked switch the user started, and only
        /// if none is running yet.
        /// </summary>
        private void OnSwitchStatusChanged(Services.BridgeControlSwitchStatus status)
        {
            Dispatcher.BeginInvoke(() =>
            {
                AddActivity("🔁", status.Message);

                if (ServiceSwitchBanner.Visibility == Visibility.Visible)
                    ServiceSwitchBannerText.Text = !Services.BridgeControlSwitchStates.IsFinal(status.State)
                        ? "Bridge, bilgisayar açıldığında kimse oturum açmasa da çalışsın diye Windows hizmeti olarak kuruluyor. Açılacak Windows onayında 'Evet'e basın." + Environment.NewLine + status.Message
                        : status.State == "blocked" && !_switchStartedFromTray
                            ? status.Message + " Sorunu giderince tepsideki 'Windows hizmeti olarak çalıştır (önerilen)' ile yeniden deneyin."
                            : status.Message;

                if (status.State != "blocked" || _switchRetryTimer != null || !_switchStartedFromTray)
                    return;

                // While this timer exists the field stays non-null, so later blocked statuses,
                // including those raised by its own Start calls, cannot create a second timer.
                _switchRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
                _switchRetryTimer.Tick += (_, _) =>
                {
                    // A blocked switch is retried every five minutes until it is no longer blocked.
                    if (Services.BridgeServiceSwitch.Desktop is { } serviceSwitch && serviceSwitch.Status.State == "blocked")
                    {
                        serviceSwitch.Start();
                    }
                    else
                    {
                        _switchRetryTimer?.Stop();
                        _switchRetryTimer = null;
                    }
                };
                _switchRetryTimer.Start();
            });
        }

        /// <summary>
        /// Async void, so errors end in the catch here. Re-entry is refused while a dialog is open,
        /// while exiting or after cleanup. The context menu is closed and the method waits for
        /// ContextIdle, so the menu is gone before the modal box opens. Disposal is checked again
        /// after that wait. The window is shown to own the box, and No is the default answer.
        /// </summary>
        private async void OnTrayExit(object? sender, RoutedEventArgs e)
        {
            if (_exitConfirmationOpen || _isExiting || _isDisposed)
            {
                return;
            }

            _exitConfirmationOpen = true;
            try
            {
                TrayIcon.ContextMenu.IsOpen = false;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                if (_isDisposed)
                {
                    return;
                }

                ShowBridgeWindow();
                _loggingService.LogInfo("Bridge exit confirmation opened");
                var result = MessageBox.Show(this,
                    "Bridge uygulamasından çıkmak istediğinizden emin misiniz?",
                    "Çıkış",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);
                _loggingService.LogInfo($"Bridge exit confirmation closed: {result}");

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Set before cleanup, so OnWindowClosing lets the shutdown close the window
                // instead of hiding it.
                _isExiting = true;
                await CleanupAsync();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _isExiting = false;
                _loggingService.LogError("Tray exit error", ex);
            }
            finally
            {
                // Cleared on every path: cancel, confirm, disposal or error.
                _exitConfirmationOpen = false;
            }
        }

        private void OnRefreshPrinters(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
            AddActivity("🔄", "Yazıcı listesi yenilendi");
        }

        private void OnTestPrint(object sender, RoutedEventArgs e)
        {
            TestPrint();
        }

        /// <summary>
        /// The clicked button's DataContext is the grid row's PrinterInfo, so the test print goes
        /// to that row's printer. Any other sender is ignored.
        /// </summary>
        private void OnTestPrinterClick(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is PrinterInfo printer)
            {
                TestPrint(printer.Name);
            }
        }

        /// <summary>
        /// Only shows the printer's name in a message box; no settings are read or changed.
        /// </summary>
        private void OnPrinterSettingsClick(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is PrinterInfo printer)
            {
                MessageBox.Show($"Yazıcı ayarları: {printer.Name}", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Clears only the text box. With auto-scroll on, the next refresh tick loads the latest
        /// lines from the logging service again.
        /// </summary>
        private void OnClearLogs(object sender, RoutedEventArgs e)
        {
            LogsTextBox.Clear();
            AddActivity("🗑️", "Loglar temizlendi");
        }

        private void OnOpenLogFolder(object sender, RoutedEventArgs e)
        {
            _loggingService.OpenLogFolder();
        }

        /// <summary>
        /// The button is disabled from export creation through the save dialog, and finally enables
        /// it again on every path, including cancel. The export is built before the user picks a
        /// path, so cancelling the dialog discards it. OverwritePrompt makes the user confirm
        /// before an existing file is replaced.
        /// </summary>
        private async void OnCreateSupportExport(object sender, RoutedEventArgs e)
        {
            SupportExportButton.IsEnabled = false;
            try
            {
                var export = await _supportExportService.CreateExportAsync();
                var dialog = new SaveFileDialog
                {
                    Title = "Destek paketini kaydet",
                    FileName = export.FileName,
                    Filter = "Zip dosyası (*.zip)|*.zip",
                    DefaultExt = ".zip",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                await System.IO.File.WriteAllBytesAsync(dialog.FileName, export.Content);
                AddActivity("OK", $"Destek paketi kaydedildi: {System.IO.Path.GetFileName(dialog.FileName)}");
                MessageBox.Show("Destek paketi kaydedildi.", "DraviLin Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Support export error", ex);
                AddActivity("!", $"Destek paketi hatası: {ex.Message}");
                MessageBox.Show($"Destek paketi oluşturulamadı:\n\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SupportExportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Skipped while LoadConfiguration sets the checkbox. Otherwise the choice is saved first
        /// and then written to the per-user Run key.
        /// </summary>
        private void OnStartWithWindowsChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoadingConfiguration)
            {
                return;
            }

            var startWithWindows = StartWithWindowsCheckBox.IsChecked == true;
            _configService.UpdateConfiguration(config =>
                config.StartWithWindows = startWithWindows);
            UpdateStartupRegistry(startWithWindows);
        }

        /// <summary>
        /// Only saved to configuration. OnWindowClosing and OnStateChanged read it fresh on each
        /// use, so the change applies at once.
        /// </summary>
        private void OnMinimizeToTrayChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoadingConfiguration)
            {
                return;
            }

            var minimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
            _configService.UpdateConfiguration(config =>
                config.MinimizeToTray = minimizeToTray);
        }

        /// <summary>
        /// Runs at load and on every tick. Resolve maps the provider's current decision to the
        /// label text.
        /// </summary>
        private void RefreshManagedLanGatewayStatus()
        {
            var decision = _managedLanGatewayStatusProvider.GetDecision();
            ManagedLanGatewayStatusText.Text = HybridEdgeManagedLanGatewayStatusText.Resolve(decision);
        }

        /// <summary>
        /// Reconnect logs and rethrows, so the catch here is what keeps this async void handler
        /// from throwing on the UI thread.
        /// </summary>
        private async void OnReconnectClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await Reconnect();
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Reconnect click error", ex);
                AddActivity("❌", $"Yeniden bağlantı hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call makes its own timer, which stops itself in its first tick, so it hides the
        /// update text once after the delay.
        /// </summary>
        private void HideUpdateStatusAfterDelay(int seconds = 5)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (s, args) =>
            {
                UpdateStatusText.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Orange (255, 152, 0) while checking, green (76, 175, 80) for found or up to date, red
        /// (244, 67, 54) for other failures. A failure whose message mentions a check in progress,
        /// a lock or another instance is shown in orange as a wait. The matching is on message text
        /// and ignores case. When an update is found, the user may apply it now, and No is the
        /// default.
        /// </summary>
        private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatusText.Text = "Güncelleme kontrol ediliyor...";
                UpdateStatusText.Visibility = Visibility.Visible;
                UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));

                await _updateService.CheckForUpdatesAsync();

                if (_updateService.HasPendingUpdate)
                {
                    UpdateStatusText.Text = $"Güncelleme bulundu! v{_updateService.PendingUpdateVersion} - Yeniden başlattığınızda uygulanacak.";
                    UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));

                    var result = MessageBox.Show(this, "Güncelleme bir sonraki açılışta otomatik uygulanacak.\n\nŞimdi uygulamak Bridge bağlantısını kısa süre keser. Şimdi yeniden başlatılsın mı?",
                        "Bridge Güncellemesi", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                    if (result == MessageBoxResult.Yes)
                    {
                        await ApplyUpdateAsync();
                    }
                }
                else
                {
                    UpdateStatusText.Text = "Güncelleme bulunamadı. En son sürümü kullanıyorsunuz.";
                    UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                }

                HideUpdateStatusAfterDelay();
            }
            catch (Exception ex)
            {
                string errorMessage;
                if (ex.Message.Contains("already in progress", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("acquire lock", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("another instance", StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage = "Güncelleme kontrolü devam ediyor veya başka bir Bridge örneği çalışıyor. Lütfen biraz bekleyin.";
                    UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
                }
                else
                {
                    errorMessage = $"Güncelleme kontrolü başarısız: {ex.Message}";
                    UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                }

                UpdateStatusText.Text = errorMessage;
                UpdateStatusText.Visibility = Visibility.Visible;
                _loggingService.LogError("Update check error", ex);
                HideUpdateStatusAfterDelay();
            }
        }

        /// <summary>
        /// When LogoutAsync returns false, local work has not reached the cloud: the session stays
        /// open and the window is unchanged. ConfigureAwait(true) keeps the rest on the UI thread
        /// for dialogs and Close. After cleanup, the logout flag is set so OnWindowClosing closes
        /// the window instead of hiding it, and the login window is shown first.
        /// </summary>
        private async void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Çıkış yapmak istediğinizden emin misiniz?",
                "Çıkış Yap", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var cleanlyLoggedOut = await _authService.LogoutAsync(CancellationToken.None).ConfigureAwait(true);
                if (!cleanlyLoggedOut)
                {
                    MessageBox.Show(
                        "Bekleyen yerel işlemler henüz buluta gönderilmedi; oturum kapatılmadı. İnternet bağlantısını kontrol edin, işlemler gönderilince yeniden deneyin.",
                        "Çıkış yapılamadı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                await CleanupAsync();

                _isLoggingOut = true;

                var loginWindow = App.ServiceProvider?.GetRequiredService<EnhancedLoginWindow>();
                if (loginWindow == null)
                {
                    MessageBox.Show("Critical error: Service provider not initialized", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                loginWindow.Show();
                loginWindow.Activate();
                Close();
            }
        }

        /// <summary>
        /// With no name given, the test goes to the system default printer. The test ticket's bytes
        /// are sent raw through the injected transport with the label "TEST". Any failure is logged
        /// and reported with a generic paper-and-connection message box.
        /// </summary>
        private void TestPrint(string? printerName = null)
        {
            try
            {
                var targetPrinter = printerName ?? new System.Drawing.Printing.PrinterSettings().PrinterName;
                var testData = Services.BridgeTestTicketV1.Build(App.ServiceProvider, targetPrinter);
                _rawPrintTransport.PrintRaw(
                    targetPrinter,
                    testData,
                    "TEST");
                AddActivity("🖨️", $"Test yazdırma gönderildi: {targetPrinter}");
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Test print error", ex);
                MessageBox.Show("Test çıktısı gönderilemedi. Yazıcı bağlantısını ve kağıt durumunu kontrol edip yeniden deneyin.", "Yazdırma Hatası",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A required login leads to the login window, and a paused session only reports its
        /// reason. Otherwise the heartbeat, polling and notification connection are stopped, the
        /// method waits one second, and StartServices runs again. Errors are logged, added to the
        /// feed and rethrown, so both callers must catch them.
        /// </summary>
        private async Task Reconnect()
        {
            try
            {
                if (_authService.IsAuthenticationRequired)
                {
                    await HandleAuthenticationRequiredAsync(_authStatusMessage ?? "Oturum sona erdi. Yeniden giriş yapın.");
                    return;
                }

                if (_authService.ShouldPauseAuthenticatedWork(out _, out var reason))
                {
                    AddActivity("!", reason ?? "Oturum geçici olarak beklemede.");
                    RefreshConnectionUi();
                    return;
                }

                AddActivity("🔄", "Yeniden bağlanılıyor...");

                _deviceService.StopHeartbeat();
                _printJobService.StopPolling();
                await _notificationService.DisconnectAsync();

                await Task.Delay(1000);

                await StartServices();

                AddActivity("✅", "Yeniden bağlantı başarılı");
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Reconnect error", ex);
                AddActivity("❌", $"Yeniden bağlantı hatası: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Edits the per-user Run key. Enabling writes the enable branch's value with the path in
        /// quotes, so a path with spaces stays one argument, followed by --minimized. Disabling
        /// deletes that value. A missing key leaves the registry as it is, and errors are only
        /// logged.
        /// </summary>
        private void UpdateStartupRegistry(bool enable)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

                if (key != null)
                {
                    // The "DraviLin.Bridge" value is always removed first. The value argument
                    // false makes a missing value a no-op.
                    key.DeleteValue("DraviLin.Bridge", false);

                    if (enable)
                    {
                        // If the main module path cannot be found, nothing is written, so enabling
                        // leaves no startup entry after the deletion above.
                        var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                        if (!string.IsNullOrEmpty(exePath))
                        {
                            key.SetValue("RenbeVexBridge", $"\"{exePath}\" --minimized");
                        }
                    }
                    else
                    {
                        key.DeleteValue("RenbeVexBridge", false);
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService.LogError("Registry update error", ex);
            }
        }

        /// <summary>
        /// Idempotent: _isDisposed is set before the first await, so a second call returns at once
        /// even while the first is still disconnecting. Events are removed first so nothing new
        /// arrives, then timers stop, the heartbeat stops, the print session is reset and the
        /// connection is closed. ConfigureAwait(true) resumes on the UI thread, which callers need
        /// for the windows they show next.
        /// </summary>
        private async Task CleanupAsync()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            try
            {
                UnsubscribeEventHandlers();

                _uiUpdateTimer.Stop();

                if (_balloonDebounceTimer != null)
                {
                    _balloonDebounceTimer.Stop();
                    _balloonDebounceTimer = null;
                }

                _deviceService?.StopHeartbeat();
                _printJobService?.ResetSessionState();
                if (_notificationService != null)
                {
                    await _notificationService.DisconnectAsync().ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError("Cleanup error", ex);
            }
        }

        /// <summary>
        /// Synchronous wrapper that discards the task. CleanupAsync catches and logs its own
        /// errors.
        /// </summary>
        private void Cleanup()
        {
            _ = CleanupAsync();
        }
    }
}
