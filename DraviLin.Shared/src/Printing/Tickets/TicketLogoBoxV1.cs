/*
 * Immutable record giving a logo URL with its position and maximum width and height.
 */
namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketLogoBoxV1(string Url, int X, int Y, int MaxWidth, int MaxHeight);
