/*
 * Immutable, init-only record that holds an order's delivery details: channel and display code,
 * placement and acceptance times, fulfilment, payment, amounts, customer contact, address and
 * notes.
 */
namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketDeliveryFactsV1
{
    public string? OrderType { get; init; }
    public bool FoodPlatform { get; init; }
    public string? ChannelName { get; init; }
    public string? DisplayCode { get; init; }
    public DateTimeOffset? PlacedAtUtc { get; init; }
    public DateTimeOffset? AcceptedAtUtc { get; init; }
    public string? Fulfilment { get; init; }
    public string? Collection { get; init; }
    public bool PlatformPaymentKnown { get; init; }
    public string? PlatformPaymentMethod { get; init; }
    public string? OwnPaymentMethod { get; init; }
    public bool IsPrePaid { get; init; }
    public decimal AmountDue { get; init; }
    public decimal AmountPaid { get; init; }
    /// <summary>
    /// Nullable, so it can be unset as well as true or false.
    /// </summary>
    public bool? CollectAmountUncertain { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? Address { get; init; }
    public bool AddressUnknown { get; init; }
    public string? DeliveryNote { get; init; }
    public string? OrderNote { get; init; }
}
