/*
 * Options record that defaults to per-item off and a null set of same-operation line ids.
 */
using System.Collections.Generic;

namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketResolveOptionsV1(
    bool PerItem = false,
    IReadOnlySet<string>? SameOperationLineIds = null);
