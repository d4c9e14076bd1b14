/*
 * Immutable record holding one ticket drawing step: kind, position, size, font and text.
 */
namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketDrawOpV1(TicketDrawOpKindV1 Kind, TicketLineKindV1 Line, int X, int Y, int Width, int Height, int FontPx, bool Bold, string Text);
