using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// What a transactional side effect learns about the journal write it runs inside: the command,
/// its offline lease, the receipt and sequence the journal assigned, and whether the append was an
/// exact duplicate of a stored entry.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2TransactionalWriteContext(
    HybridEdgeTypedPosCommandV2 Command,
    HybridEdgeOfflineCapabilityLeaseBinding OfflineLeaseBinding,
    string ReceiptId,
    long LocalSequence,
    bool IsExactDuplicate);
