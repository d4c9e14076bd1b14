/*
 * Holds a JSON payload string together with a ticket layout mode, as an immutable record.
 */
using DraviLin.Shared.Printing.Tickets;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalPrintDisplayV1(
    string PayloadJson,
    TicketLayoutModeV1 Mode);
