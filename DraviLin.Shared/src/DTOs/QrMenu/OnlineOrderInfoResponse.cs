namespace DraviLin.Shared.DTOs.QrMenu;

/// <param name="PrepMinutes">
///   How long the business says it takes to prepare an order, in minutes. Surfaces as a
///   “~N min” estimate on the toggle and in checkout.
/// </param>
/// <param name="OpenText">
///   For the today row: either a period when BOTH channels open on an equal today
///   window (each customer line — walk-in and online — then sharing that same time), or
///   a brief mention of a channel that opens only for online orders, which may be the
///   only line shown too when no period covers today. Null means no today row to show.
/// </param>
/// <param name="BusinessPhone">
///   The shop's published phone — shown as the contact for urgent questions.
///   Null when no shop phone is configured, so the order screen renders nothing rather
///   than a blank number.
/// </param>
/// <param name="BusinessAddress">
///   The shop's address, shown so a walk-in knows where to go. Null when no address is
///   recorded.
/// </param>
/// <param name="UnavailableProductIds">
///   Product ids that cannot be ordered online right now (sold out or switched off).
///   The page greys these out and blocks adding them to the cart; never hides them.
///   Empty when nothing is unavailable.
/// </param>
public sealed record OnlineOrderInfoResponse(
    bool Enabled,
    bool CanOrder,
    string? ClosedCode,
    string? ClosedText,
    bool TakeawayEnabled,
    bool DeliveryEnabled,
    decimal? MinimumOrderAmount,
    int PrepMinutes,
    string? OpenText,
    string? BusinessPhone,
    string? BusinessAddress,
    IReadOnlyList<OnlineOrderingHoursDayDto> Hours,
    IReadOnlyList<OnlineOrderProductPriceDto> Prices,
    IReadOnlyList<int> UnavailableProductIds,
    decimal? DeliveryFee = null);
