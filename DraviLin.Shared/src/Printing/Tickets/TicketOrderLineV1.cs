/*
 * Immutable record for one ticket order line; unit price and menu instance may be null.
 */
namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketOrderLineV1(
    string LineId,
    string ProductStableSyncId,
    string ProductName,
    string VariantName,
    decimal Quantity,
    decimal? UnitPrice,
    string MenuId,
    int? MenuInstance);
