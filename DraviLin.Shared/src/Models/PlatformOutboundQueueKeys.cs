namespace DraviLin.Shared.Models;

/// <summary>
/// Sipariş-dışı platform yazımları için zengin FIFO hedef anahtarı. Yalnız aynı
/// BAĞLANTI-SCOPED kuyrukta farklı hedef gruplarıyla eşlenir; sipariş coalescing'i tek
/// boyutlu kalır — platformOrderId anahtarı korunur (önceliklendirici sipariş).
/// </summary>
public static class PlatformOutboundQueueKeys
{
    /// <summary>
    /// Empty string is the shared key for every order-bound action, so all actions for one inbound
    /// order stay in one FIFO lane.
    /// </summary>
    public const string Order = "";
    public const string Store = "store";
    public const string Items = "items";
    public const string Prices = "prices";
    public const string Menu = "menu";
    public const string Hours = "hours";
    public const string Busy = "busy";
    public const string Prep = "prep";
    public const string Courier = "courier";
    public const string Reviews = "reviews";

    /// <summary>Aksiyon tipi (+ YOnlineOrderId varlığı) → kuyruk anahtarı eşlemesi.</summary>
    public static string For(string actionType, int? inboundOrderId)
    {
        // Sipariş-bağlı her aksiyon (kabul/ret/kurye/hazır dahil) ÖNCELİKLENDİRİCİ sipariş
        // anahtarında: sipariş akışı her zaman platform-özel önceliği koruyabilsin.
        if (inboundOrderId is not null) return Order;
        // Any action type not listed here, including unknown or future types, falls back to the
        // store lane and so gets latest-wins replacement.
        return actionType switch
        {
            PlatformOutboundActionTypes.ItemAvailability => Items,
            PlatformOutboundActionTypes.PriceUpdate => Prices,
            PlatformOutboundActionTypes.CatalogPublish => Menu,
            PlatformOutboundActionTypes.WorkingHours => Hours,
            PlatformOutboundActionTypes.Busyness => Busy,
            PlatformOutboundActionTypes.PrepTime => Prep,
            PlatformOutboundActionTypes.CourierToggle => Courier,
            PlatformOutboundActionTypes.ReviewReply => Reviews,
            _ => Store,
        };
    }

    /// <summary>
    /// Son durum GERÇEĞİ taşıyan gruplar eski kuyruktaki bekleyen değeri yenisiyle
    /// değiştirir (FIFO REPLACE — örn. işletme 2 düzeltme atarsa son gerçek kalsın).
    /// Geçmiş olay niteliğindeki menu/items/prices/reviews yan yana kalır.
    /// </summary>
    public static bool LatestWins(string queueKey) =>
        queueKey is Store or Hours or Busy or Prep or Courier;
}
