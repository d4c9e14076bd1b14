/*
 * Checks an item-note request against a signed bootstrap snapshot and a floor payload hash, then
 * passes a built snapshot and execution context to PosOrderItemNoteKernel.Evaluate. Every Execute
 * overload ends in ExecuteCore; the ones taking a separate current order first canonicalize it
 * with NormalizeCurrentOrder, which sorts items and options by ordinal stable id and recomputes
 * the order hash. ExecuteCore runs its checks in a fixed order and returns a rejected result
 * instead of throwing. NormalizeCurrentState builds a canonical current-state snapshot: one proof
 * per order item, sorted, with a deterministic SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderItemNoteRuntimeAdapter
{
    /// <summary>
    /// Matched ordinally against the bootstrap's granted permissions; business owners do not need
    /// it.
    /// </summary>
    public const string RequiredPermission = "CanCreateNewOrder";
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Count of lowercase hex characters after a bundle prefix, e.g. "pos-floor-v2-" (13 chars)
    /// plus 32 gives a 45-character version.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapBundlePrefix = "pos-bootstrap-v1-";
    private const string FloorBundlePrefix = "pos-floor-v2-";

    /// <summary>
    /// Uses the floor's own order as given, without NormalizeCurrentOrder, and takes the floor's
    /// SnapshotHash as the floor payload hash.
    /// </summary>
    public static PosOrderItemNoteResult Execute(
        PosOrderItemNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);

        return ExecuteCore(request, bootstrap, floor.SnapshotHash, floor.Order);
    }

    /// <summary>
    /// Only the floor's SnapshotHash is used; its Order is replaced by currentOrder, which the
    /// delegated overload normalizes.
    /// </summary>
    public static PosOrderItemNoteResult Execute(
        PosOrderItemNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemCancelSnapshot floor,
        PosOpenOrderSnapshot currentOrder)
    {
        ArgumentNullException.ThrowIfNull(floor);
        return Execute(request, bootstrap, floor.SnapshotHash, currentOrder);
    }

    /// <summary>
    /// A malformed currentOrder makes NormalizeCurrentOrder throw ArgumentException before any
    /// rejection check runs in ExecuteCore.
    /// </summary>
    public static PosOrderItemNoteResult Execute(
        PosOrderItemNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOpenOrderSnapshot currentOrder)
    {
        ArgumentNullException.ThrowIfNull(currentOrder);
        return ExecuteCore(
            request,
            bootstrap,
            verifiedFloorPayloadSha256,
            NormalizeCurrentOrder(currentOrder));
    }

    /// <summary>
    /// Canonicalizes a POS order projection. This method intentionally
    /// performs no cryptographic signature verification.
    /// </summary>
    public static PosOpenOrderSnapshot NormalizeCurrentOrder(
        PosOpenOrderSnapshot currentOrder)
    {
        ArgumentNullException.ThrowIfNull(currentOrder);
        // Validation runs first so the sort is fully determined: item ids and option id pairs are
        // unique and canonical, so any input ordering yields the same output order.
        RequireNormalizableCurrentOrder(currentOrder);
        var normalizedItems = currentOrder.Items
            .OrderBy(
                item => item.OrderItemStableSyncId,
                StringComparer.Ordinal)
            .Select(item => item with
            {
                SelectedOptions = item.SelectedOptions
                    .OrderBy(option => option.OptionGroupStableSyncId, StringComparer.Ordinal)
                    .ThenBy(option => option.OptionStableSyncId, StringComparer.Ordinal)
                    .ToImmutableArray()
            })
            .ToImmutableArray();
        // The hash is cleared so the order passed to ComputeNormalizedOrderSha256 does not carry
        // the caller's incoming SnapshotHash.
        var normalizedOrder = currentOrder with
        {
            SnapshotHash = string.Empty,
            Items = normalizedItems
        };
        return normalizedOrder with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(normalizedOrder)
        };
    }

    /// <summary>
    /// Canonicalizes equivalent current-state material: the order, and exactly
    /// one stock-reversal proof per order item.
    /// </summary>
    public static PosOrderItemCancelSnapshot NormalizeCurrentState(
        PosOrderItemCancelSnapshot currentState)
    {
        ArgumentNullException.ThrowIfNull(currentState);
        ArgumentNullException.ThrowIfNull(currentState.Order);
        // A default ImmutableArray would throw on Length and enumeration below, so it is turned
        // into an ArgumentException here.
        if (currentState.StockReversalProofs.IsDefault)
        {
            throw new ArgumentException(
                "The composed current state must include stock-reversal proofs.",
                nameof(currentState));
        }

        var normalizedOrder = NormalizeCurrentOrder(currentState.Order);
        var normalizedProofs = ImmutableArray.CreateBuilder<PosStockReversalProofSnapshot>(
            currentState.StockReversalProofs.Length);
        var proofIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var proof in currentState.StockReversalProofs)
        {
            // HashSet.Add returns false for a repeated item id, so a second proof for the same
            // item throws here; any failure aborts the whole normalization.
            if (proof is null
                || !IsCanonicalStableId(proof.OrderItemStableSyncId)
                || !proofIds.Add(proof.OrderItemStableSyncId)
                || proof.Components.IsDefault
                || proof.Components.Any(component => component is null))
            {
                throw new ArgumentException(
                    "The composed current state contains an invalid stock-reversal proof.",
                    nameof(currentState));
            }

            // Each proof is rebuilt through the PosFloorStockReversalProofV1 form and back into
            // snapshot records; component order is kept as given, not sorted.
            var floorProof = new PosFloorStockReversalProofV1(
                proof.Kind,
                proof.Components
                    .Select(component => new PosFloorStockReversalEntryV1(
                        component.TargetKind,
                        component.TargetStableSyncId,
                        component.StockUnitStableSyncId,
                        component.QuantityPerSoldUnit))
                    .ToImmutableArray());
            normalizedProofs.Add(new PosStockReversalProofSnapshot(
                proof.OrderItemStableSyncId,
                floorProof.Kind,
                floorProof.Entries
                    .Select(entry => new PosStockReversalComponentSnapshot(
                        entry.TargetKind,
                        entry.TargetSyncId,
                        entry.StockUnitSyncId,
                        entry.QuantityPerSoldUnit))
                    .ToImmutableArray()));
        }

        var orderItemIds = normalizedOrder.Items
            .Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        // Duplicates were already rejected, so set equality means exactly one proof per item:
        // items {A,B} with proofs {A} or {A,C} both throw.
        if (!proofIds.SetEquals(orderItemIds))
        {
            throw new ArgumentException(
                "The composed current state must contain exactly one proof for every order item.",
                nameof(currentState));
        }

        // Proofs are sorted by item id so equivalent inputs in any order hash the same.
        var normalizedProofArray = normalizedProofs
            .OrderBy(proof => proof.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // The first hash covers the version tag, normalized order, both history flags and sorted
        // proofs, but not HasVerifiedZeroNetPaymentLedger.
        var normalizedState = new PosOrderItemCancelSnapshot(
            string.Empty,
            normalizedOrder,
            currentState.HasDiscountHistory,
            currentState.HasCommissionHistory,
            normalizedProofArray,
            currentState.HasVerifiedZeroNetPaymentLedger) with
        {
            SnapshotHash = DeterministicPayloadV1.Create(JsonSerializer.Serialize(
                new
                {
                    version = "pos-order-item-current-state-v1",
                    order = normalizedOrder,
                    hasDiscountHistory = currentState.HasDiscountHistory,
                    hasCommissionHistory = currentState.HasCommissionHistory,
                    stockReversalProofs = normalizedProofArray
                })).Sha256Hex
        };
        // Without a verified zero-net ledger the first hash stands unchanged.
        if (!normalizedState.HasVerifiedZeroNetPaymentLedger)
        {
            return normalizedState;
        }

        // With the ledger flag set, the first hash is hashed again together with a zeroNet marker,
        // so the same material gives a different hash in the two cases.
        return normalizedState with
        {
            SnapshotHash = DeterministicPayloadV1.Create(JsonSerializer.Serialize(
                new { normalizedState.SnapshotHash, zeroNet = true })).Sha256Hex
        };
    }

    private static PosOrderItemNoteResult ExecuteCore(
        PosOrderItemNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256,
        PosOpenOrderSnapshot currentOrder)
    {
        // Repeated here because the first Execute overload reaches this method without the other
        // overloads' checks on its order.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(verifiedFloorPayloadSha256);
        ArgumentNullException.ThrowIfNull(currentOrder);
        // Any non-null BranchId, including an empty string, is rejected.
        if (request.BranchId is not null)
            return Reject(
                "runtime-branch-unsupported",
                "POS item-note runtime v1 reserves branch scope.");
        // This runs before the generation check because HasExactBundleGeneration reads
        // value.Length and would fail on null.
        if (!IsValidSnapshotVersion(request.BootstrapSnapshotVersion)
            || !IsValidSnapshotVersion(request.FloorSnapshotVersion))
        {
            return Reject(
                "runtime-snapshot-version-invalid",
                "Signed snapshot versions must be bounded canonical values.");
        }

        // These checks make the boundary fail closed against older, future, or
        // cross-bundle versions.
        if (!HasExactBundleGeneration(request.BootstrapSnapshotVersion, BootstrapBundlePrefix)
            || !HasExactBundleGeneration(request.FloorSnapshotVersion, FloorBundlePrefix))
        {
            return Reject(
                "runtime-exact-generation-required",
                "Item notes require exact bootstrap-v1 and floor-v2 generations.");
        }
        // Both hashes must be exactly 64 lowercase hex characters; an uppercase digest is
        // rejected.
        if (!IsLowercaseSha256(bootstrap.SnapshotHash)
            || !IsLowercaseSha256(verifiedFloorPayloadSha256))
        {
            return Reject(
                "runtime-snapshot-hash-invalid",
                "Trusted snapshot hashes must be canonical SHA-256 values.");
        }
        // A default GrantedPermissions array would throw in the Contains call below.
        if (bootstrap.Policy is null || bootstrap.GrantedPermissions.IsDefault)
            return Reject(
                "runtime-bootstrap-invalid",
                "The signed bootstrap kernel snapshot is incomplete.");

        // Reject every identity axis instead of trusting caller-supplied scope.
        if (request.BusinessId <= 0
            || request.RoleVersion <= 0
            || !IsLowercaseSha256(request.UserScopeSha256)
            || bootstrap.BusinessId != request.BusinessId
            || bootstrap.RoleVersion != request.RoleVersion
            || !string.Equals(
                bootstrap.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return Reject(
                "runtime-snapshot-scope-mismatch",
                "The signed bootstrap snapshot does not match the runtime scope.");
        }

        // Authority is granted if the user owns the business or holds RequiredPermission.
        var authority = new PosOrderItemNoteAuthoritySnapshot(
            bootstrap.IsBusinessOwner
            || bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal)
        );
        var snapshot = new PosOrderItemNoteSnapshot(
            verifiedFloorPayloadSha256,
            currentOrder,
            authority
        );
        // Branch is passed as null, matching the BranchId rejection above, and the binding ties
        // the context to both snapshot versions and hashes.
        var context = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-kernel-v9",
            "pos-order-item-note-v1",
            ComputeSnapshotBinding(request, bootstrap, verifiedFloorPayloadSha256),
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy,
            null,
            0
        );

        // The kernel's result is returned as is; only the checks above produce adapter-level
        // rejections.
        return PosOrderItemNoteKernel.Evaluate(context, request.Command, snapshot);
    }

    private static void RequireNormalizableCurrentOrder(
        PosOpenOrderSnapshot currentOrder)
    {
        // Null checks sit earlier in the || chain than the id projections, so items and options
        // are known non-null before their ids are read. A CreatedAtUtc, if present, must have a
        // zero offset.
        if (currentOrder.Items.IsDefault
            || !IsCanonicalStableId(currentOrder.OrderStableSyncId)
            || currentOrder.Items.Any(item =>
                item is null
                || !IsCanonicalStableId(item.OrderItemStableSyncId)
                || item.SelectedOptions.IsDefault
                || (item.CreatedAtUtc is { } createdAtUtc && createdAtUtc.Offset != TimeSpan.Zero)
                || item.SelectedOptions.Any(option =>
                    option is null
                    || !IsCanonicalStableId(option.OptionGroupStableSyncId)
                    || !IsCanonicalStableId(option.OptionStableSyncId)))
            || currentOrder.Items
                .Select(item => item.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() != currentOrder.Items.Length
            || currentOrder.Items.Any(item =>
                item.SelectedOptions
                    .Select(option => (
                        option.OptionGroupStableSyncId,
                        option.OptionStableSyncId))
                    .Distinct()
                    .Count() != item.SelectedOptions.Length))
        {
            throw new ArgumentException(
                "The composed current order cannot be deterministically normalized.",
                nameof(currentOrder));
        }
    }

    /// <summary>
    /// Changing either snapshot version or either hash changes the binding, since all four are
    /// serialized under fixed contract labels.
    /// </summary>
    private static string ComputeSnapshotBinding(
        PosOrderItemNoteRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string verifiedFloorPayloadSha256)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            version = "pos-order-item-note-v1",
            bootstrap = new
            {
                contract = "pos-bootstrap-v1",
                snapshotVersion = request.BootstrapSnapshotVersion,
                snapshotHash = bootstrap.SnapshotHash
            },
            floor = new
            {
                contract = "pos-floor-v2",
                snapshotVersion = request.FloorSnapshotVersion,
                snapshotHash = verifiedFloorPayloadSha256
            }
        })).Sha256Hex;
    }

    private static bool IsValidSnapshotVersion(string value)
    {
        // Example: " v1" fails the trim comparison, a 257-char value fails the length bound, and
        // an embedded tab fails the control-character test.
        return value is not null
            && value.Length is > 0 and <= MaximumSnapshotVersionLength
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    private static bool HasExactBundleGeneration(string value, string prefix)
    {
        // Example: "pos-bootstrap-v1-" followed by 32 lowercase hex characters passes; a wrong
        // length, another prefix or an uppercase 'A' fails.
        if (value.Length != prefix.Length + SnapshotGenerationHashLength
            || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var character in value.AsSpan(prefix.Length))
        {
            if ((character < '0' || character > '9')
                && (character < 'a' || character > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLowercaseSha256(string value)
    {
        // A null value makes value?.Length == 64 false, so All is never reached.
        return value?.Length == 64
            && value.All(character =>
                character is >= '0' and <= '9'
                or >= 'a' and <= 'f');
    }

    private static bool IsCanonicalStableId(string value)
    {
        // The "D" format needs the 36-character hyphenated form; the round trip through
        // ToString("D"), which writes lowercase, rejects uppercase hex, and Guid.Empty is refused.
        return value is not null
            && Guid.TryParseExact(value, "D", out var guid)
            && guid != Guid.Empty
            && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static PosOrderItemNoteResult Reject(string code, string message)
    {
        // Rejections carry only a code and message; every amount is zero, nullable fields are null
        // and all collections are empty.
        return new PosOrderItemNoteResult(
            PosOrderItemNoteDisposition.Rejected,
            code,
            message,
            null,
            null,
            null,
            null,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            null,
            ImmutableArray<PosOrderItemNoteLineResult>.Empty,
            ImmutableArray<PosOrderItemNoteAuditIntent>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null
        );
    }
}

/// <summary>
/// Input to Execute; BranchId must be null, and BusinessId, RoleVersion and UserScopeSha256 must
/// match the bootstrap snapshot.
/// </summary>
public sealed record PosOrderItemNoteRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemNoteCommand Command
);
