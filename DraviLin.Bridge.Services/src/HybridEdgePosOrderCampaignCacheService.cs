/*
 * Turns edge-side POS snapshots (bootstrap, catalog, floor open order and discount ledger) into
 * inputs for the campaign tax kernel, and turns an accepted kernel decision into an updated order
 * snapshot plus bundle pins. TryGetSignedBase pulls a signed order and its single matching ledger
 * entry from the floor and ledger results, and AllowsLocalGenesisBase tests whether those results
 * permit starting from a local base instead. TryEvaluateCurrent checks every snapshot, the user's
 * permission and the expected versions against a caller-supplied current state, runs the kernel,
 * and on acceptance builds the resulting order and four pins. The listed exception types are
 * caught, the outputs are reset and false is returned instead of throwing.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Order and ledger state that campaign evaluation runs against; both must carry the command's
/// order id and expected version before TryEvaluateCurrent will use them.
/// </summary>
internal sealed record HybridEdgePosOrderCampaignCurrentStateV2(
    PosOpenOrderSnapshot Order,
    PosOrderCampaignLedgerSnapshot Ledger)
{
    /// <summary>
    /// Pairing is left out of JSON serialization, so it exists only on in-memory instances that set
    /// it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal HybridEdgeCampaignEvidencePairingV1? Pairing { get; init; }
}

internal static class HybridEdgePosOrderCampaignRuntimeMapperV2
{
    /// <summary>
    /// Succeeds only when both results are available, the floor snapshot's order id matches the
    /// command exactly (ordinal), and the ledger holds exactly one entry for that id.
    /// </summary>
    internal static bool TryGetSignedBase(
        HybridEdgePosOrderCampaignCommandV1 command,
        HybridEdgePosFloorOpenOrderSnapshotResult? floor,
        HybridEdgePosDiscountLedgerArtifactResultV2? ledger,
        out PosOpenOrderSnapshot? signedFloor,
        out PosOrderCampaignLedgerSnapshot? signedLedger)
    {
        signedFloor = null;
        signedLedger = null;
        try
        {
            if (floor is null
                || !floor.IsAvailable
                || floor.Snapshot is not { } signedOrder
                || ledger is null
                || !ledger.IsAvailable
                || ledger.Ledger is null
                || !string.Equals(signedOrder.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal))
            {
                return false;
            }

            // Take(2) stops scanning at the second match, which is enough to tell a single entry
            // from duplicates.
            var matches = ledger.Ledger.Orders
                .Where(value => string.Equals(value.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal))
                .Take(2).ToArray();
            if (matches.Length != 1)
            {
                return false;
            }

            signedFloor = signedOrder;
            signedLedger = MapLedger(matches[0]);
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or InvalidDataException or OverflowException)
        {
            signedFloor = null;
            signedLedger = null;
            return false;
        }
    }

    /// <summary>
    /// The Orders.IsDefault check must pass before Count runs, since counting a default
    /// ImmutableArray throws. Examples: no floor snapshot and one ledger entry gives true; a floor
    /// snapshot and one entry gives false; two entries always gives false.
    /// </summary>
    internal static bool AllowsLocalGenesisBase(
        string orderStableSyncId,
        HybridEdgePosFloorOpenOrderSnapshotResult? floor,
        HybridEdgePosDiscountLedgerArtifactResultV2? ledger) =>
        floor is { IsAvailable: true } &&
        ledger is { IsAvailable: true, Ledger: { Orders.IsDefault: false } projection } &&
        projection.Orders.Count(order =>
            string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)) is <= 1 and var projectedCount &&
        (floor.Snapshot is null || projectedCount == 0);

    /// <summary>
    /// True means a final outcome: either Accepted, with resultingOrder and pins set, or Rejected,
    /// with only decision set. False is returned for missing or mismatched inputs, for caught
    /// exceptions, and for any other disposition or an Accepted decision without a hash. In those
    /// last two cases decision is still set.
    /// </summary>
    internal static bool TryEvaluateCurrent(
        HybridEdgePosOrderCampaignCommandV1 command,
        string operationId,
        string idempotencyKey,
        DateTimeOffset createdAtUtc,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosBootstrapKernelSnapshotResult? bootstrap,
        HybridEdgePosCatalogSnapshotResult? catalog,
        HybridEdgePosFloorOpenOrderSnapshotResult? floor,
        HybridEdgePosDiscountLedgerArtifactResultV2? ledger,
        HybridEdgePosOrderCampaignCurrentStateV2? currentState,
        out PosOrderCampaignResultV2? decision,
        out PosOpenOrderSnapshot? resultingOrder,
        out ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        decision = null;
        resultingOrder = null;
        pins = default;
        try
        {
            // Each bootstrap and catalog result needs a generation and version, and the floor and
            // ledger results also need a payload hash. The user must be the business owner or hold
            // the ordinal "CanTakePayments" permission. The floor snapshot may be absent, but when
            // it is present its order id must match the command.
            if (bootstrap is not { IsAvailable: true, Snapshot: { } discount } ||
                bootstrap.GenerationId is not { } bootstrapGenerationId ||
                bootstrap.SnapshotVersion is not { } bootstrapSnapshotVersion ||
                catalog is not { IsAvailable: true, Snapshot: { } catalogSnapshot } ||
                catalog.GenerationId is not { } catalogGenerationId ||
                catalog.SnapshotVersion is not { } catalogSnapshotVersion ||
                floor is not { IsAvailable: true, GenerationId: { } floorGenerationId, SnapshotVersion: { } floorSnapshotVersion, PayloadSha256: { } floorPayloadSha256 } ||
                ledger is not { IsAvailable: true, Ledger: not null, GenerationId: { } ledgerGenerationId, SnapshotVersion: { } ledgerSnapshotVersion, PayloadSha256: { } ledgerPayloadSha256 } ||
                !(discount.IsBusinessOwner ||
                  discount.GrantedPermissions.Contains("CanTakePayments", StringComparer.Ordinal)) ||
                currentState is null ||
                currentState.Order.Version != command.ExpectedOrderVersion ||
                currentState.Ledger.Version != command.ExpectedOrderVersion ||
                !string.Equals(currentState.Order.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) ||
                !string.Equals(currentState.Ledger.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) ||
                (floor.Snapshot is not null &&
                 !string.Equals(floor.Snapshot.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal)))
            {
                return false;
            }

            // Only the exact type "order.campaign-applied" maps to Apply; every other command
            // type, including unknown ones, maps to Reverse.
            var kernelCommand = new PosOrderCampaignCommand(
                command.CommandType == "order.campaign-applied"
                    ? "Apply"
                    : "Reverse",
                command.OrderStableSyncId,
                command.ExpectedOrderVersion,
                command.CampaignStableSyncId,
                command.CampaignSourceOperationId,
                command.Reason);

            // The kernel reads the current state, not the floor or ledger snapshots; those serve
            // only as validation and as pin sources. Tax rate and tax-included pricing come from
            // the bootstrap policy.
            decision = PosOrderCampaignTaxKernelV3.Execute(
                kernelCommand,
                currentState.Order,
                catalogSnapshot,
                currentState.Ledger,
                createdAtUtc,
                discount.Policy.DefaultTaxPercentage,
                discount.Policy.TaxIncludedInPrices);
            if (decision.Disposition != PosOrderCampaignDisposition.Accepted ||
                decision.ResultSha256 is null)
            {
                return decision.Disposition == PosOrderCampaignDisposition.Rejected;
            }

            resultingOrder = CreateResultingOrder(currentState.Order, currentState.Ledger, decision);
            // Each pin ties a bundle type to the authority binding and the generation, version and
            // hash that were read. The floor pin prefers the order snapshot's hash and uses the
            // payload hash when there is no snapshot.
            pins = [
                Pin("pos-bootstrap-v1", binding, bootstrapGenerationId,
                    bootstrapSnapshotVersion, discount.SnapshotHash),
                Pin("pos-catalog-v1", binding, catalogGenerationId,
                    catalogSnapshotVersion, catalogSnapshot.SnapshotHash),
                Pin("pos-floor-v1", binding, floorGenerationId,
                    floorSnapshotVersion, floor.Snapshot?.SnapshotHash ?? floorPayloadSha256),
                Pin("pos-discount-ledger-v1", binding, ledgerGenerationId,
                    ledgerSnapshotVersion, ledgerPayloadSha256)
            ];
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or InvalidDataException
                or JsonException or OverflowException)
        {
            // Outputs are cleared so a caller never sees a partly filled decision, order or pins
            // after an exception.
            decision = null;
            resultingOrder = null;
            pins = default;
            return false;
        }
    }

    /// <summary>
    /// Copies the ledger entry's totals and each campaign discount into kernel form; a null
    /// SourceOperationId throws InvalidDataException.
    /// </summary>
    internal static PosOrderCampaignLedgerSnapshot MapLedger(PosDiscountLedgerOrderV1 ledger) =>
        new(ledger.OrderStableSyncId, ledger.Version, ledger.ManualDiscountAmount,
            ledger.TenderPaidTotal,
            ledger.CampaignDiscounts.Select(entry => new PosOrderCampaignLedgerEntry(
                entry.CampaignStableSyncId, entry.SourceOperationId ?? throw new InvalidDataException(
                    "Campaign source operation is missing."), entry.Amount, entry.IsReversed))
                .ToImmutableArray());

    /// <summary>
    /// Overlays the V2 decision on the order: status, amount due and the financial totals come from
    /// the decision. Tax falls back to the order's existing amount when the decision has none, and
    /// change is reset to zero.
    /// </summary>
    internal static PosOpenOrderSnapshot CreateResultingOrder(
        PosOpenOrderSnapshot order,
        PosOrderCampaignLedgerSnapshot ledger,
        PosOrderCampaignResultV2 decision)
    {
        if (decision.Disposition != PosOrderCampaignDisposition.Accepted ||
            decision.ResultSha256 is null)
        {
            throw new InvalidDataException("An accepted campaign decision is required for the order overlay.");
        }

        var kernel = decision.FinancialResult;
        var result = order with
        {
            SnapshotHash = decision.ResultSha256,
            Version = kernel.ResultingOrderVersion,
            Status = decision.ResultingStatus,
            DiscountAmount = kernel.ResultingDiscountTotal,
            TaxAmount = decision.ResultingTaxAmount ?? order.TaxAmount,
            FinalAmount = kernel.ResultingFinalAmount,
            AmountDue = decision.ResultingAmountDue,
            ChangeAmount = 0m,
            HasCampaignHistory = true
        };
        return result;
    }

    /// <summary>
    /// Overlay for the older result type, which leaves status and tax as they were and computes
    /// amount due itself: final 40 with 15 paid gives 25, and final 40 with 50 paid is floored to
    /// 0.
    /// </summary>
    internal static PosOpenOrderSnapshot CreateResultingOrder(
        PosOpenOrderSnapshot order,
        PosOrderCampaignLedgerSnapshot ledger,
        PosOrderCampaignResult decision)
    {
        if (decision.Disposition != PosOrderCampaignDisposition.Accepted ||
            decision.ResultSha256 is null)
        {
            throw new InvalidDataException("An accepted campaign decision is required for the order overlay.");
        }

        return order with
        {
            SnapshotHash = decision.ResultSha256,
            Version = decision.ResultingOrderVersion,
            DiscountAmount = decision.ResultingDiscountTotal,
            FinalAmount = decision.ResultingFinalAmount,
            AmountDue = Math.Max(0m, decision.ResultingFinalAmount - ledger.TenderPaidTotal),
            ChangeAmount = 0m,
            HasCampaignHistory = true
        };
    }

    /// <summary>
    /// Builds a pin from the binding's business, branch, user scope hash, role version, node and
    /// device, followed by the bundle's generation, version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string generation,
        string version,
        string payloadSha) => new(
        bundleType, binding.BusinessId, binding.BranchId, binding.UserScopeSha256,
        binding.RoleVersion, binding.NodeId, binding.DeviceId, generation, version, payloadSha);
}
