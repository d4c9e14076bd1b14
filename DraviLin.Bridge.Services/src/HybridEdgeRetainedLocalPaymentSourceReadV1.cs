/*
 * Groups one retained local payment source read: the active overlay entries, the root entry with
 * its typed command, the historical payment source, and the payment's verified terminal
 * acknowledgment.
 */
using System.Collections.Generic;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeRetainedLocalPaymentSourceReadV1(
    IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> ActiveEntries,
    HybridEdgeAggregateOverlayEntryV2 RootEntry,
    HybridEdgeTypedPosCommandV2 RootCommand,
    HybridEdgeHistoricalPaymentOverlaySourceV2 PaymentSource,
    HybridEdgeVerifiedCommandDispatchResponseV2 PaymentTerminalAck);
