/*
 * Finished ticket layout: composer version, paper size, height, optional logo box and ordered draw
 * operations.
 */
using System.Collections.Immutable;

namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketLayoutV1(
    string ComposerVersion,
    int PaperWidthMm,
    int WidthDots,
    int HeightDots,
    TicketLogoBoxV1? Logo,
    ImmutableArray<TicketDrawOpV1> Ops);
