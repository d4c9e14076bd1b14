/*
 * Private nested records that hold the reader's intermediate values. They cover a generation key
 * copied from a dispatch bundle pin, verified canonical order heads paired with a floor scope, a
 * local order candidate that gathers overlay, discount, provenance and evidence inputs, a terminal
 * delivery base, and receipt timeline steps. Being records, each one compares by value across all
 * its positional members, so instances can be matched or deduplicated by content rather than by
 * reference.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Equality and hash code cover all ten members, with strings compared ordinally. Two keys are
    /// equal only when every field matches, and a null BranchId equals only another null BranchId.
    /// </summary>
    private sealed record CurrentProtectedFloorGenerationKey(
        string BundleType,
        int BusinessId,
        long? BranchId,
        string UserScopeSha256,
        int RoleVersion,
        string NodeId,
        string DeviceId,
        string GenerationId,
        string SnapshotVersion,
        string PayloadSha256)
    {
        /// <summary>
        /// Copies the pin's ten fields one to one without normalizing them; a null pin throws
        /// ArgumentNullException before any field is read.
        /// </summary>
        internal static CurrentProtectedFloorGenerationKey From(HybridEdgeCommandDispatchBundlePinV2 pin)
        {
            ArgumentNullException.ThrowIfNull(pin);
            return new(
                pin.BundleType,
                pin.BusinessId,
                pin.BranchId,
                pin.UserScopeSha256,
                pin.RoleVersion,
                pin.NodeId,
                pin.DeviceId,
                pin.GenerationId,
                pin.SnapshotVersion,
                pin.PayloadSha256);
        }
    }

    private sealed record VerifiedCanonicalOrderHeadBase(
        HybridEdgeCurrentOrderStateV1 State,
        int CanonicalOrderId,
        string CanonicalHeadSha256,
        string NormalizedOrderSha256,
        DateTimeOffset CapturedAtUtc,
        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1 CanonicalTerminalMetadata);

    /// <summary>
    /// Keeps the verified head and the scope it belongs to together, so equality requires both the
    /// head and the scope to match.
    /// </summary>
    private sealed record VerifiedCloudCanonicalOrderHead(
        VerifiedCanonicalOrderHeadBase Head,
        CurrentFloorScope Scope);

    private sealed record CurrentFloorScope(
        string UserScopeSha256,
        int RoleVersion,
        string DeviceId,
        string UserId);

    /// <summary>
    /// The last four members are optional. An unset ImmutableArray stays default, where IsDefault
    /// is true and reading Length or enumerating throws, so code reading them has to test IsDefault
    /// first; unset metadata and capture time stay null.
    /// </summary>
    private sealed record CurrentLocalOrderCandidate(
        string AggregateId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> AggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> DiscountEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> ExactDiscountEntries,
        HybridEdgeCurrentOrderStateV1 SignedBase,
        HybridEdgeExactProtectedLocalOrderCustomerBaseV1 LocalCustomerFinancialBase,
        CurrentFloorScope FloorScope,
        int? CanonicalOrderId,
        HybridEdgeRetainedLocalOrderProvenanceV1 RetainedLocalProvenance,
        ImmutableDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> PaymentReversalItemAllocationEvidence,
        ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion> ReceiptInclusions,
        long TargetVersion,
        bool AllowsUnmappedCanonicalOrderId,
        ImmutableArray<HybridEdgeAggregateOverlayEntryV2> ExactAggregateEntries = default,
        ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1> WorkflowEvidence = default,
        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? CanonicalTerminalMetadata = null,
        DateTimeOffset? CanonicalHeadCapturedAtUtc = null);

    /// <summary>
    /// The verified order state an acknowledged terminal delivery left behind, with the canonical
    /// order id the cloud answered and the floor scope of the delivery command.
    /// </summary>
    private sealed record VerifiedTerminalDeliveryFloorBase(
        HybridEdgeCurrentOrderStateV1 State,
        int CanonicalOrderId,
        CurrentFloorScope Scope);

    /// <summary>One step of an order's receipt timeline, from its chain or payment history.</summary>
    private sealed record CurrentReceiptTransition(
        string OperationId,
        long LocalSequence,
        long PreviousVersion,
        long ResultingVersion,
        string ResultSha256);
}
