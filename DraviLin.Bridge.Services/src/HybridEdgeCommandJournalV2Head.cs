/*
 * Defines how verified transactional side effects are built for a typed POS command, and how a
 * command is admitted for new intake. A factory implementation receives the command together with
 * its exact generation set, offline lease binding and kernel evidence. It can also receive them
 * bundled in the context record through a default overload. The singleton admission passes the
 * command's type, contract version and engine version to the new-intake registry and returns the
 * descriptor it gives back.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal interface IHybridEdgeCommandJournalV2VerifiedSideEffectFactory
{
    ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default body forwards only four of the context's fields. PrintAuthority,
    /// FullOfflineShiftPrintAuthority, RegisterOpenAuthority, IsExisting and
    /// LocalOrderRefundCashShiftId never reach the four-argument overload, so an implementation
    /// that needs them must override this one.
    /// </summary>
    ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) =>
        CreateAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);
}

internal sealed record HybridEdgeCommandJournalV2VerifiedSideEffectContext(
    HybridEdgeTypedPosCommandV2 Command,
    HybridEdgeCommandJournalV2ExactGenerationSet ExactGenerations,
    HybridEdgeOfflineCapabilityLeaseBinding OfflineLeaseBinding,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    HybridEdgeOperationBoundPrintAuthoritySnapshotV1 PrintAuthority,
    HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1
        FullOfflineShiftPrintAuthority,
    HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1
        RegisterOpenAuthority,
    bool IsExisting,
    string? LocalOrderRefundCashShiftId = null);

internal sealed class HybridEdgeCommandJournalV2RegistryAdmission
    : IHybridEdgeCommandJournalV2NewIntakeAdmission
{
    /// <summary>
    /// Shared stateless instance; the private constructor below keeps it the only one.
    /// </summary>
    internal static readonly HybridEdgeCommandJournalV2RegistryAdmission Instance =
        new();

    private HybridEdgeCommandJournalV2RegistryAdmission()
    {
    }

    /// <summary>
    /// Throws ArgumentNullException for a null command; otherwise the registry call alone decides
    /// the returned descriptor.
    /// </summary>
    public HybridEdgePosCommandDescriptorV2 Require(
        HybridEdgeTypedPosCommandV2 command)
    {
        ArgumentNullException.ThrowIfNull(command);

        return HybridEdgePosCommandAdmissionV2.RequireEnabledForNewIntake(
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion);
    }
}
