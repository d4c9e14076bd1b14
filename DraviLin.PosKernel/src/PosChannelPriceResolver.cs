namespace DraviLin.PosKernel;

/// <summary>
/// Explicit kanal prioritesiyle ürün birim fiyatını çözümler.
/// TakeAway veya Delivery için pozitif kanal fiyatı varsa onu, yoksa BasePrice döner.
/// </summary>
public static class PosChannelPriceResolver
{
    /// <param name="basePrice">Ürünün KDV hariç kanonik taban birim fiyatı.</param>
    /// <param name="takeAwayPrice">Paket sipariş KDV hariç kanal fiyatı.</param>
    /// <param name="deliveryPrice">Paket servis KDV hariç kanal fiyatı.</param>
    /// <param name="orderType">
    /// Aktif sipariş akış türü: "Restaurant", "TakeAway" veya "Delivery".
    /// Bilinmeyen değerler BasePrice'a düşer.
    /// </param>
    /// <returns>Geçerli kanal fiyatı, yoksa BasePrice.</returns>
    public static decimal ResolveProductUnitPrice(
        decimal basePrice,
        decimal takeAwayPrice,
        decimal deliveryPrice,
        string orderType)
    {
        // The match is case-sensitive, and a zero or negative channel price falls back to the base
        // price, so 0 marks a channel price as unset.
        return orderType switch
        {
            "TakeAway" when takeAwayPrice > 0m => takeAwayPrice,
            "Delivery" when deliveryPrice > 0m => deliveryPrice,
            _ => basePrice
        };
    }
}
