/*
 * Fixed string identifiers for where an order came from, each equal to its member name, so a
 * stored value can be compared against them or used as a switch case label. Being const, the
 * values are compiled into each calling assembly, so changing one means rebuilding the callers.
 */
namespace DraviLin.Shared.Constants;

/// <summary>
/// Distribution channels and internal order origins.
/// </summary>
public static class OrderSources
{
    public const string InHouse = "InHouse";
    public const string PosDirect = "PosDirect";
    public const string QrMenu = "QrMenu";
    public const string Kiosk = "Kiosk";
    public const string Getir = "Getir";
    public const string OnboardingTest = "OnboardingTest";
    public const string SubscriptionDelivery = "SubscriptionDelivery";
    public const string AppointmentService = "AppointmentService";
    public const string TrendyolGo = "TrendyolGo";
    public const string YemekSepeti = "YemekSepeti";
    public const string MigrosYemek = "MigrosYemek";
    public const string UberEats = "UberEats";
    public const string OnlineOrder = "OnlineOrder";
    public const string PlatformSimulator = "PlatformSimulator";
}
