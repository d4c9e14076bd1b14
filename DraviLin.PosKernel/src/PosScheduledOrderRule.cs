namespace DraviLin.PosKernel;

/// <summary>
/// Validates an order booked for a later time. Only take-away and delivery orders may be scheduled, only while
/// the kitchen module is on, only for a future UTC time within <see cref="MaximumLead"/>, and only when every
/// line other than a menu header is held, so the lines fire together at the scheduled time.
/// </summary>
public static class PosScheduledOrderRule
{
    /// <summary>
    /// How far ahead an order may be booked.
    /// </summary>
    public static readonly TimeSpan MaximumLead = TimeSpan.FromDays(7);

    public const string OrderTypeRejectionCode = "scheduled-order-type-unsupported";

    public const string OrderTypeMessage =
        "İleri saat yalnız paket ve gel-al siparişine yazılabilir; masa siparişini hemen açın.";

    public const string KitchenDisabledRejectionCode = "scheduled-order-kitchen-disabled";

    public const string KitchenDisabledMessage =
        "İleri tarihli sipariş mutfak ekranıyla çalışır; mutfak modülü kapalıyken siparişi hemen açın.";

    public const string TimeInvalidRejectionCode = "scheduled-order-time-invalid";

    public const string TimeInvalidMessage =
        "İleri tarihli siparişin saati okunamadı; saati yeniden seçip siparişi kaydedin.";

    public const string TimePastRejectionCode = "scheduled-order-time-past";

    public const string TimePastMessage =
        "İleri tarihli siparişin saati geçmiş; ileri bir saat seçin ya da siparişi hemen açın.";

    public const string TooFarRejectionCode = "scheduled-order-too-far";

    public const string TooFarMessage =
        "İleri tarihli sipariş en çok 7 gün sonrası için alınabilir; daha yakın bir gün seçin.";

    public const string LinesNotHeldRejectionCode = "scheduled-order-lines-not-held";

    public const string LinesNotHeldMessage =
        "İleri tarihli siparişin bütün ürünleri bekletilerek açılır, bu kayıtta bekletilmemiş ürün var; sayfayı yenileyip siparişi yeniden kaydedin.";

    /// <summary>
    /// Returns <c>null</c> when the request may be booked for later, otherwise the stable rejection reason and
    /// its customer message. An absent ScheduledForUtc is allowed through so every ordinary open flows exactly
    /// as before.
    /// </summary>
    public static (string Code, string Message)? Validate(
        PosOrderCreateCommand command,
        string normalizedOrderType,
        DateTimeOffset createdAtUtc,
        bool kitchenModuleEnabled)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The checks below run in a fixed order, and each request receives only the first reason
        // that applies.
        if (command.ScheduledForUtc is not { } scheduledForUtc)
        {
            return null;
        }

        // The order type must already be normalized; the match is exact and case-sensitive.
        if (normalizedOrderType is not ("TakeAway" or "Delivery"))
        {
            return (OrderTypeRejectionCode, OrderTypeMessage);
        }

        if (!kitchenModuleEnabled)
        {
            return (KitchenDisabledRejectionCode, KitchenDisabledMessage);
        }

        // Both times must carry a zero offset. A correct instant written with a local offset is
        // reported as unreadable, not converted.
        if (scheduledForUtc.Offset != TimeSpan.Zero || createdAtUtc.Offset != TimeSpan.Zero)
        {
            return (TimeInvalidRejectionCode, TimeInvalidMessage);
        }

        // A scheduled time equal to the creation time counts as past.
        if (scheduledForUtc <= createdAtUtc)
        {
            return (TimePastRejectionCode, TimePastMessage);
        }

        // The lead is inclusive: exactly 7 days ahead passes, while 7 days plus one tick is
        // rejected. The customer message states this 7-day limit in its own text, so it has to be
        // changed together with MaximumLead.
        if (scheduledForUtc - createdAtUtc > MaximumLead)
        {
            return (TooFarRejectionCode, TooFarMessage);
        }

        // Null items and menu headers are skipped. Any other line that is not held rejects the
        // order, so that all lines can fire together at the scheduled time.
        if (command.Items.Any(item => item is not null && !item.IsMenuHeader && !item.Hold))
        {
            return (LinesNotHeldRejectionCode, LinesNotHeldMessage);
        }

        return null;
    }
}
