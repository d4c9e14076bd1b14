/*
 * Maps edge bundle types to the largest response envelope each may occupy, and provides a holder
 * for the response bytes. TryGetMaximumEnvelopeBytes covers the read-bundle kinds.
 * TryGetMaximumVerificationEnvelopeBytes extends it with LAN-authority, offline-provisioning and
 * verification-only kinds. GetMaximumEnvelopeBytes turns a missing read limit into an exception.
 * HybridEdgeBundleResponseBody stores bytes as an array plus an owned length. The bytes are either
 * copied from a span or memory into an exact-size array, or adopted from a caller's array without
 * copying.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBundleSizeLimits
{
    // Mirror the exact cloud response ceilings. The slack is HTTP framing only; canonical,
    // signature, authority, and per-property business validation still decide payload fitness.
    internal const int MaximumPosBootstrapEnvelopeBytes = 512 * 1024;
    /// <summary>
    /// Catalog and floor share the 16 MiB ceiling that MaximumContractEnvelopeBytes also uses as
    /// the fallback for operational read models in the switch below.
    /// </summary>
    internal const int MaximumPosCatalogEnvelopeBytes = 16 * 1024 * 1024;
    internal const int MaximumPosFloorEnvelopeBytes = 16 * 1024 * 1024;
    // The policy bundle carries only static lane references plus the
    // three signing-key public verifiers used for offline-capable
    // bundles. It has no per-product or open-order payload.
    internal const int MaximumPosPaymentPolicyEnvelopeBytes = 512 * 1024;
    internal const int MaximumPosPaymentOpenOrdersEnvelopeBytes = 2 * 1024 * 1024;
    internal const int MaximumPosPaymentReversalTargetsEnvelopeBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The +64 KiB terms here and on the inventory and overlay limits are the framing slack, e.g. 2
    /// * 1024 * 1024 + 64 * 1024 = 2,162,688 bytes.
    /// </summary>
    internal const int MaximumPosDiscountLedgerEnvelopeBytes = 2 * 1024 * 1024 + 64 * 1024;
    internal const int MaximumPosInventoryAuthorityEnvelopeBytes = 16 * 1024 * 1024 + 64 * 1024;
    internal const int MaximumPosInventoryOrderLifecycleCatalogEnvelopeBytes =
        16 * 1024 * 1024 + 64 * 1024;
    internal const int MaximumPosCashShiftLifecycleEnvelopeBytes = 192 * 1024;
    internal const int MaximumPosAggregateOverlayCanonicalInclusionEnvelopeBytes = 4 * 1024 * 1024 + 64 * 1024;
    internal const int MaximumPosCashRegisterFenceEnvelopeBytes = 64 * 1024;
    // LAN-authority kinds cross a trusted local route. They are not cloud-published
    // BundleManifestV1 snapshots and must not weaken the cloud read clients that
    // share the narrower production extensions helper.
    internal const int MaximumManagedLanAuthorityEnvelopeBytes = 256 * 1024;
    internal const int MaximumOfflineUserProvisionProofEnvelopeBytes = 16 * 1024;
    internal const int MaximumContractEnvelopeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Looks up the read-path ceiling. For any type not listed it returns false with maximumBytes
    /// set to 0, so a zero result never counts as a usable limit.
    /// </summary>
    internal static bool TryGetMaximumEnvelopeBytes(
        string bundleType,
        out int maximumBytes)
    {
        // Explicit types are matched before the IsOperationalReadModel guard, so a listed type
        // keeps its own limit even if that test would also accept it. Every remaining type falls
        // to 0.
        maximumBytes = bundleType switch
        {
            EdgeBundleTypes.PosBootstrapV1 => MaximumPosBootstrapEnvelopeBytes,
            HybridEdgeBundleTypes.PosCatalog => MaximumPosCatalogEnvelopeBytes,
            EdgeBundleTypes.PosFloorV1 => MaximumPosFloorEnvelopeBytes,
            EdgeBundleTypes.PosFloorV2 => MaximumPosFloorEnvelopeBytes,
            HybridEdgeBundleTypes.PosFloorV3 => MaximumPosFloorEnvelopeBytes,
            HybridEdgeBundleTypes.PosPaymentPolicy =>
                MaximumPosPaymentPolicyEnvelopeBytes,
            HybridEdgeBundleTypes.PosPaymentOpenOrders =>
                MaximumPosPaymentOpenOrdersEnvelopeBytes,
            HybridEdgeBundleTypes.PosPaymentReversalTargetsV2 =>
                MaximumPosPaymentReversalTargetsEnvelopeBytes,
            HybridEdgeBundleTypes.PosDiscountLedger =>
                MaximumPosDiscountLedgerEnvelopeBytes,
            EdgeBundleTypes.PosInventoryAuthorityV1 =>
                MaximumPosInventoryAuthorityEnvelopeBytes,
            HybridEdgeBundleTypes.PosInventoryOrderLifecycleCatalog =>
                MaximumPosInventoryOrderLifecycleCatalogEnvelopeBytes,
            HybridEdgeBundleTypes.PosCashShiftLifecycleSnapshot =>
                MaximumPosCashShiftLifecycleEnvelopeBytes,
            _ when EdgeBundleTypes.IsOperationalReadModel(bundleType) =>
                MaximumContractEnvelopeBytes,
            _ => 0,
        };
        return maximumBytes > 0;
    }

    /// <summary>
    /// Tries the read-path table first, so a type present there keeps its read limit. Only on a
    /// miss are the verification-only kinds consulted, e.g. HybridEdgeLanSessionV1 yields 256 *
    /// 1024 = 262,144 bytes.
    /// </summary>
    internal static bool TryGetMaximumVerificationEnvelopeBytes(
        string bundleType,
        out int maximumBytes)
    {
        if (TryGetMaximumEnvelopeBytes(bundleType, out maximumBytes))
        {
            return true;
        }

        maximumBytes = bundleType switch
        {
            HybridEdgeBundleTypes.PosAggregateOverlayCanonicalInclusion =>
                MaximumPosAggregateOverlayCanonicalInclusionEnvelopeBytes,
            HybridEdgeBundleTypes.PosCashRegisterFence =>
                MaximumPosCashRegisterFenceEnvelopeBytes,
            EdgeBundleTypes.HybridEdgeLanLeaderV1 => MaximumManagedLanAuthorityEnvelopeBytes,
            EdgeBundleTypes.HybridEdgeWriterAuthorityV1 => MaximumManagedLanAuthorityEnvelopeBytes,
            EdgeBundleTypes.HybridEdgeLanSessionV1 => MaximumManagedLanAuthorityEnvelopeBytes,
            EdgeBundleTypes.HybridEdgeOfflineUserProvisionProofV1 =>
                MaximumOfflineUserProvisionProofEnvelopeBytes,
            EdgeBundleTypes.HybridEdgeOfflineUserNodeVerifierV1 =>
                MaximumOfflineUserProvisionProofEnvelopeBytes,
            _ => 0,
        };
        return maximumBytes > 0;
    }

    /// <summary>
    /// Throwing variant for callers that need a read limit. Verification-only kinds such as
    /// PosCashRegisterFence are not in the read table, so they throw ArgumentOutOfRangeException
    /// here.
    /// </summary>
    internal static int GetMaximumEnvelopeBytes(string bundleType)
    {
        if (TryGetMaximumEnvelopeBytes(bundleType, out var maximumBytes))
        {
            return maximumBytes;
        }

        throw new ArgumentOutOfRangeException(
            nameof(bundleType),
            "The edge bundle type does not have an explicit size limit.");
    }
}

// Owns the wire bytes read to enforce the response-size limit. Keep the backing
// length separate from Buffer.Length: the ArrayPool can return a larger buffer
// than the number of bytes actually owned by the response.
internal sealed class HybridEdgeBundleResponseBody
{
    private readonly byte[] _buffer;
    private readonly int _length;

    /// <summary>
    /// Rejects any length outside 0..buffer.Length, so Memory can never slice past the array. A
    /// length of 0 gives an empty body.
    /// </summary>
    private HybridEdgeBundleResponseBody(byte[] buffer, int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        if (length < 0 || length > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        _buffer = buffer;
        _length = length;
    }

    internal int Length => _length;

    /// <summary>
    /// Exposes only the first _length bytes without copying, so any tail bytes of a larger buffer
    /// stay out of view.
    /// </summary>
    internal ReadOnlyMemory<byte> Memory => _buffer.AsMemory(0, _length);

    /// <summary>
    /// Both CopyFrom overloads allocate an exact-size array, so the body stays valid after the
    /// source memory or span is reused or changed.
    /// </summary>
    internal static HybridEdgeBundleResponseBody CopyFrom(ReadOnlyMemory<byte> value)
    {
        return new HybridEdgeBundleResponseBody(value.ToArray(), value.Length);
    }

    internal static HybridEdgeBundleResponseBody CopyFrom(ReadOnlySpan<byte> value)
    {
        return new HybridEdgeBundleResponseBody(value.ToArray(), value.Length);
    }

    /// <summary>
    /// Adopts the caller's array without copying, so the caller must stop writing to it afterwards,
    /// because later writes would show through Memory. The length check runs in the constructor,
    /// e.g. a 4096-byte buffer with length 3000 exposes 3000 bytes.
    /// </summary>
    internal static HybridEdgeBundleResponseBody TakeOwnership(
        byte[] buffer,
        int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return new HybridEdgeBundleResponseBody(buffer, length);
    }

    /// <summary>
    /// Returns a fresh array of exactly Length bytes, independent of the held buffer.
    /// </summary>
    internal byte[] Copy()
    {
        return Memory.ToArray();
    }
}
