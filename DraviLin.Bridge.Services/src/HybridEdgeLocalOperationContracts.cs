/*
 * Declares the seams for local order writes and operation-bound printing. They cover a side effect
 * applied inside the caller's SQLite transaction, resolving print authority for a command,
 * reporting a print back to the cloud, deciding whether a print job may dispatch, and loading
 * shift authority proof for a job. Authority resolution and proof loading both take a trusted
 * instant from the caller.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1
    {
        ValueTask<HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1> ResolveAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1
    {
        ValueTask<bool> ReportPrintedAsync(
            HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeLocalOperationBoundPrintDispatchAdmissionV1
    {
        /// <summary>
        /// Takes nowUtc, where the resolver and the proof source take trustedNowUtc, and returns a
        /// decision for one job at that instant.
        /// </summary>
        ValueTask<HybridEdgeLocalOperationBoundPrintDispatchDecisionV1> EvaluateAsync(
            HybridEdgeLocalOperationBoundPrintJobV1 job,
            DateTimeOffset nowUtc,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1
    {
        ValueTask<HybridEdgeVerifiedFullOfflineShiftAuthorityV1> LoadAsync(
            HybridEdgeLocalOperationBoundPrintJobV1 job,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);
    }
}
