/*
 * Main runs the Velopack startup step first, then sends the arguments to one entry point per
 * route, and only the Desktop route builds an App and starts WPF. In desktop mode,
 * BridgeCoreRuntime is created once the application has started and calls back into this class to
 * show the splash, the pairing window, the main tray window or a failure box, and to exit.
 * ShowMain wires a BridgeServiceSwitch to this app's restart, shutdown and visibility callbacks.
 * It publishes that switch through a static property and a switch endpoint. The user32 imports let
 * the app find, restore, redraw and focus a window by name.
 */
using System.Runtime.InteropServices;
using System.Windows;
using DraviLin.Bridge.Services;
using DraviLin.Bridge.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge;

/// <summary>
/// DraviLin.Bridge.exe: routes its verbs (tray, management step, service start and the service
/// itself, switch to service) and otherwise runs the desktop Bridge, with its windows as the
/// runtime's user interface.
/// </summary>
public partial class App
{
    private BridgeCoreRuntime? _core;
    private BridgeDesktopSwitchEndpoint? _switchEndpoint;
    private string[] _arguments = [];

    /// <summary>The desktop runtime's services, for windows created outside it.</summary>
    internal static IServiceProvider? ServiceProvider { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // This runs before routing, so every verb passes through it, including the service and
        // installer verbs.
        BridgeVelopackStartup.Run(args);
        // Any route not matched below falls through to BridgeServiceProgram.Main.
        return BridgeServiceProgram.Route(args) switch
        {
            BridgeHostRoute.Tray => BridgeTrayProgram.RunTray(args),
            BridgeHostRoute.ServiceManage => BridgeTrayProgram.RunManage(args),
            BridgeHostRoute.ServiceStart => BridgeTrayProgram.RunServiceStart(),
            BridgeHostRoute.SwitchToService => BridgeServiceSwitchCommand.Run(args),
            (BridgeHostRoute.MachineInstall or BridgeHostRoute.MachineSetupDone or BridgeHostRoute.MachineUninstall) and var route
                => BridgeMachineInstallRunner.Run(route, args, ShowMachineOutcome),
            BridgeHostRoute.Desktop => new App().RunDesktop(args),
            _ => BridgeServiceProgram.Main(args),
        };
    }

    private static void ShowMachineOutcome(string message, bool failed) =>
        MessageBox.Show(message, "DraviLin Bridge", MessageBoxButton.OK, failed ? MessageBoxImage.Error : MessageBoxImage.Information);

    /// <summary>
    /// Stored statically so windows built outside the container can still resolve services.
    /// </summary>
    public void ServicesCreated(ServiceProvider services) => ServiceProvider = services;

    public void ShowAlreadyRunning() => BringExistingInstanceToForeground();

    public IDisposable ShowStartupProgress()
    {
        var splash = new SplashWindow();
        splash.Show();
        // The caller disposes the returned scope when startup no longer needs the splash.
        return new SplashScope(splash);
    }

    public void ShowPairing(IServiceProvider services, BridgeStartupSessionResult session)
    {
        var login = services.GetRequiredService<EnhancedLoginWindow>();
        // MainWindow is assigned before Show so that RestartIntoFullRuntime checks the visibility
        // of this window.
        MainWindow = login;
        // A blank or null message shows nothing extra. Otherwise MessageIsPrompt decides between
        // the pairing prompt and a plain login message.
        if (!string.IsNullOrWhiteSpace(session.Message))
        {
            if (session.MessageIsPrompt)
            {
                login.ShowPairingPrompt(session.Message);
            }
            else
            {
                login.ShowLoginMessage(session.Message);
            }
        }

        login.Show();
    }

    public void ShowMain(IServiceProvider services, bool startMinimized)
    {
        var window = services.GetRequiredService<EnhancedTrayWindow>();
        MainWindow = window;
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("DraviLin.Bridge.Switch");
        // Shutdown is posted with BeginInvoke and visibility is read with Dispatcher.Invoke, so
        // the switch may call both from any thread.
        var serviceSwitch = new BridgeServiceSwitch(
            services,
            () => RestartIntoFullRuntime(services),
            () => Dispatcher.BeginInvoke(() => Shutdown()),
            logger,
            () => Dispatcher.Invoke(() => window.IsVisible));
        BridgeServiceSwitch.Desktop = serviceSwitch;
        _switchEndpoint = BridgeDesktopSwitchEndpoint.Start(serviceSwitch, logger);
        if (startMinimized)
        {
            window.StartMinimizedToTray();
        }
        else
        {
            window.Show();
        }

        // The returned task is not awaited, so showing the window never waits for the offer.
        _ = BridgeAutoServiceSwitch.OfferAsync(serviceSwitch, services.GetRequiredService<ConfigurationService>());
    }

    public void ShowStartupFailed() =>
        MessageBox.Show(
            "Bridge başlatılamadı. Ayrıntılar Bridge günlüğünde.",
            "DraviLin Bridge",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

    public void Post(Action action) => Dispatcher.BeginInvoke(action);

    /// <summary>Starts this Bridge again as a new process, then ends this one.</summary>
    public void RestartIntoFullRuntime(IServiceProvider services)
    {
        // The argument is true when there is no main window or it is hidden.
        services.GetRequiredService<BridgeProcessRestartService>().RestartAfterPairing(MainWindow?.IsVisible != true);
        Shutdown();
    }

    /// <summary>
    /// Only StartupFailed gives a nonzero exit code. Every other reason exits with 0.
    /// </summary>
    void IBridgeRuntimeUi.Exit(BridgeRuntimeExitReason reason) =>
        Shutdown(reason == BridgeRuntimeExitReason.StartupFailed ? BridgeServiceExitCodes.RuntimeFailed : 0);

    private int RunDesktop(string[] args)
    {
        _arguments = args;
        // With OnExplicitShutdown, closing or hiding windows never ends the process; only a
        // Shutdown call does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Startup += (_, _) =>
        {
            // The runtime is created in Startup, after the dispatcher is running. Its start task
            // is not awaited.
            _core = new BridgeCoreRuntime(this, _arguments, ConfigureDesktopServices);
            _ = _core.StartAsync(CancellationToken.None);
        };
        // Run blocks until Shutdown, and the code passed to Shutdown becomes the process exit
        // code.
        return Run();
    }

    /// <summary>The service's registrations, the desktop windows, and the cloud retry policy.</summary>
    private static void ConfigureDesktopServices(ServiceCollection services)
    {
        BridgeServiceProgram.ConfigureServices(services, console: false);
        // The retry policy applies only to the named client, on top of the service's own
        // registrations.
        services.AddHttpClient(RenbeVexApiHttpClientRegistration.ClientName).AddPolicyHandler(GetRetryPolicy());
        // Transient registration gives a new window on each resolve.
        services.AddTransient<EnhancedLoginWindow>();
        services.AddTransient<EnhancedTrayWindow>();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RedrawWindow(IntPtr window, IntPtr updateRect, IntPtr updateRegion, uint flags);
}
