namespace DraviLin.Bridge.Services;

/// <summary>
/// Offers a desktop Bridge the switch to the Windows service, once per run: a card the operator
/// clicks in the tray when this PC has no Bridge service yet and nothing blocks the switch. The
/// switch's own messages are announced to the tray window.
/// </summary>
internal static class BridgeAutoServiceSwitch
{
    internal const string CardTitle = "Bridge'i Windows hizmeti yapın";
    internal const string CardText =
        "Bilgisayar açıldığında kimse oturum açmasa da siparişler yazdırılsın: Bridge'i Windows hizmeti olarak çalıştırmak için bu bildirime tıklayın.";

    private static int _offered;
    private static volatile bool _paired;

    internal static event Action<string>? Announced;

    internal static event Action<string, string>? CardOffered;

    /// <summary>The last announcement, for a window that subscribes after it was raised.</summary>
    internal static string? Announcement { get; private set; }

    /// <summary>Offers the card when the switch can run now; does nothing in any other case.</summary>
    internal static async Task OfferAsync(BridgeServiceSwitch serviceSwitch, ConfigurationService configuration)
    {
        ArgumentNullException.ThrowIfNull(serviceSwitch);
        ArgumentNullException.ThrowIfNull(configuration);
        var environment = BridgeRuntimeEnvironment.GetEnvironmentName();
        if (!BridgeServiceSwitch.OfferEnabled
            || !string.Equals(environment, "Production", StringComparison.OrdinalIgnoreCase)
            || !OperatingSystem.IsWindows()
            || BridgeMachineInstall.ServiceIsThisPcsBridgeFromEnvironment()
            || Interlocked.Exchange(ref _offered, 1) != 0)
        {
            return;
        }

        _paired = configuration.HasStoredDeviceSession();
        var gate = await serviceSwitch.EvaluateStartGateAsync().ConfigureAwait(false);
        if (gate.IsOpen)
        {
            CardOffered?.Invoke(CardTitle, CardText);
        }
    }

    /// <summary>The operator clicked the card: a paired Bridge hands over, a new one installs fresh.</summary>
    internal static void StartFromCard()
    {
        if (BridgeServiceSwitch.Desktop is not { } serviceSwitch)
        {
            return;
        }

        var status = _paired ? serviceSwitch.Start() : serviceSwitch.StartFresh();
        Announcement = status.Message;
        Announced?.Invoke(status.Message);
    }
}
