namespace DraviLin.Shared.Printing.Tickets;

/// <summary>Ticket satır seçeneği. Fiyat farkı item toplamına dahildir.</summary>
public sealed record TicketOptionV1(string Name, decimal ExtraPrice);
