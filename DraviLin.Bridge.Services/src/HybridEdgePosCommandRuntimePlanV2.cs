/*
 * Immutable record holding the inputs for a V2 POS command dispatch. It carries identity and
 * scope, the aggregate's expected version, the canonical payload with its hashes, the bundle pins,
 * and optional side-effect, print and kitchen data.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Generated equality compares CanonicalPayload and the ImmutableArray members by array reference,
/// not content. An omitted PrintIntents or KitchenLineIds is uninitialized (IsDefault true), not
/// empty.
/// </summary>
internal sealed record HybridEdgePosCommandRuntimePlanV2(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string AggregateId,
    long ExpectedAggregateVersion,
    byte[] CanonicalPayload,
    string KernelInputSha256,
    string DeterministicResultHash,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> Pins,
    IHybridEdgeCommandJournalV2TransactionalSideEffect? TransactionalSideEffect = null,
    ImmutableArray<PosOperationBoundPrintIntentV1> PrintIntents = default,
    bool PrintIntentsOptional = false,
    ImmutableArray<string> KitchenLineIds = default)
{
}
