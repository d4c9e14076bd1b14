using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Fresh or durable V2 typed POS command submitted to one writer transaction.
/// </summary>
/// <param name="Command">The typed command selected by the runtime dispatcher.</param>
/// <param name="KernelEvidence">
/// Evidence minted by the same transaction after hashing the envelope against the verified batch
/// verification. Callers cannot preload this property: nonempty evidence is accepted only for an
/// existing durable replay entry, and persisted evidence must remain identical under the entry
/// execution lock.
/// </param>
/// <param name="OfflineLeaseBinding">
/// Required only when <see cref="Command"/> is an admitted financial command.
/// </param>
/// <param name="OperationalEnvelope">
/// Required web-POS operational envelope covering every non-financial mutation. The Bridge verifies
/// its request/header/actor/body/store/session/workspace bindings inside the same transaction.
/// </param>
/// <param name="TransactionalSideEffect">
/// Optional durable operational effect whose state is evaluated and changed in the same SQLite
/// transaction as the command journal. This keeps POS admission, offline lease consumption, side
/// effect mutation, and receipt commit atomic. Side-effect implementations MUST be SQLite connection
/// scoped and must not mutate shared service state until the writer commit returns success.
/// </param>
/// <param name="PrintAuthority">
/// Optional runtime-evidence binding for worker-distributed print jobs. When present the Bridge
/// rebinds the authority snapshot inside the writer transaction, so it cannot become stale between
/// capability construction, command admission, and durable commit.
/// </param>
/// <param name="FullOfflineShiftPrintAuthority">
/// Optional Gizli Mod capability for a shift-local print. It must have been verified by the Bridge
/// against the current state hash, runtime id/session, and recovery key; the writer then rebinds
/// all Bridge-owned column/policy evidence to this transaction instead of trusting a route copy.
/// </param>
/// <param name="RegisterOpenAuthority">
/// Optional Gizli Mod Bridge capability for opening the register while the primary path is offline.
/// It authenticates the compact Gizli Mod capability and this Bridge assertion, then the
/// Bridge rebinds an exact Terminal serial. Both options are mutually exclusive on one V2 command.
/// </param>
internal sealed record HybridEdgeCommandJournalV2AppendRequest(
    HybridEdgeTypedPosCommandV2 Command,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    HybridEdgeOfflineCapabilityLeaseBinding OfflineLeaseBinding,
    HybridEdgeOperationalCommandEnvelope OperationalEnvelope,
    IHybridEdgeCommandJournalV2TransactionalSideEffect? TransactionalSideEffect = null,
    HybridEdgeOperationBoundPrintAuthoritySnapshotV1? PrintAuthority = null,
    HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? FullOfflineShiftPrintAuthority = null,
    HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? RegisterOpenAuthority = null)
{
    /// <summary>
    /// Returns the evidence or throws InvalidOperationException when it is null. The parameter is
    /// declared non-nullable, but nullable annotations are not enforced at runtime, so a request
    /// can still arrive here with null evidence, for example one built before its writer
    /// transaction has run. Failing here names the unmet precondition (evaluation in the writer
    /// transaction) instead of surfacing later as a NullReferenceException at some point of use.
    /// Code that depends on evidence minted by the current transaction should read it through this
    /// accessor, not through the property, so that a missing value always stops the append instead
    /// of flowing on as null. The check covers null only: it does not compare the evidence with the
    /// envelope or with persisted state, so those rules must still be enforced where the evidence
    /// is minted or replayed.
    /// </summary>
    internal HybridEdgeCommandKernelEvidenceV2 RequireKernelEvidence() =>
        KernelEvidence ?? throw new InvalidOperationException(
            "The command has not been evaluated in its writer transaction.");

    /// <summary>Transient sealed value; does not change the frozen v1 form/body hash.</summary>
    internal HybridEdgeOperationalDependencyReceipt? VerifiedPaymentBaselineDependency { get; init; }

    /// <summary>Transient sealed values; not serialized in the v1 form/body hash.</summary>
    internal ImmutableArray<HybridEdgeOperationalDependencyReceipt> VerifiedSignedOrderRefundDependencies { get; init; }
        = ImmutableArray<HybridEdgeOperationalDependencyReceipt>.Empty;

    /// <summary>Transient sealed value; rejected outside a cancel_preparation outbox execution.</summary>
    internal HybridEdgeVerifiedDeliveryCanonicalBaselineV1? VerifiedDeliveryCanonicalBaseline { get; init; }
    /// <summary>Transient sealed Kitchen projection baseline; not serialized in the v1/v2 form hashes.</summary>
    internal HybridEdgeVerifiedKitchenCanonicalBaselineV1? VerifiedKitchenCanonicalBaseline { get; init; }
    /// <summary>Transient sealed Cloud POS order baseline; not serialized in form/body hashes.</summary>
    internal HybridEdgeVerifiedCanonicalPosOrderBaselineV1? VerifiedCanonicalPosOrderBaseline { get; init; }
    /// <summary>Transient sealed Cloud customer order/status baseline; not v1/v2 form-body state.</summary>
    internal HybridEdgeVerifiedCustomerCanonicalBaselineV1? VerifiedCustomerCanonicalBaseline { get; init; }
    /// <summary>Transient sealed Bridge-minted shift id for automatic local refund cash; never v1/v2 form-body.</summary>
    internal string? LocalOrderRefundCashShiftId { get; init; }

    /// <summary>Prints a fixed redacted summary without exposing private command payloads.</summary>
    public override string ToString() =>
        "HybridEdgeCommandJournalV2AppendRequest { Command = [PROTECTED], KernelEvidence = [PROTECTED], Lease = [REDACTED] }}";
}

/// <summary>Durable outcome of one V2 journal append transaction.</summary>
internal sealed record HybridEdgeCommandJournalV2AppendResult(
    HybridEdgeCommandJournalV2AppendOutcome Outcome,
    string? ReceiptId = null,
    long? LocalSequence = null,
    string? DeterministicResultHash = null);
