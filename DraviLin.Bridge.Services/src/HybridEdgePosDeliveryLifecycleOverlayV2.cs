/*
 * Builds, serializes, hashes and re-reads the overlay record for one accepted delivery lifecycle
 * command. Create takes an accepted kernel result and replaces its snapshot hash with a recomputed
 * canonical hash. GetCanonicalJsonUtf8 and ComputeCanonicalSha256 produce the canonical bytes and
 * their hash. Parse accepts only input that is already canonical. Create and Parse both go through
 * Validate, so every instance they return satisfies the same version, identity and timestamp
 * rules.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosDeliveryLifecycleOverlayV2(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    long PreviousVersion,
    long ResultingVersion,
    DateTimeOffset OccurredAtUtc,
    DraviLin.PosKernel.PosDeliveryCourierTransition? CourierTransition,
    DraviLin.PosKernel.PosDeliveryStatusTransition? StatusTransition,
    ImmutableArray<DraviLin.PosKernel.PosDeliveryItemTransition> ItemTransitions,
    ImmutableArray<DraviLin.PosKernel.PosDeliveryEventIntent> EventIntents,
    DraviLin.PosKernel.PosDeliveryOrderSnapshot ResultingOrder)
{
    internal const string ProjectionKind = "pos-delivery-lifecycle-v1";

    internal static HybridEdgePosDeliveryLifecycleOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosDeliveryLifecycleExactEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        if (result.Disposition != DraviLin.PosKernel.PosDeliveryLifecycleDisposition.Accepted
            || result.ResultingOrder is null
            || result.OrderStableSyncId is null
            || result.ResultSha256 is null)
        {
            throw Invalid();
        }

        // Recomputes the snapshot hash from the resulting order, so the stored overlay carries the
        // canonical hash and not whatever hash the kernel result held.
        var canonical = result.ResultingOrder with
        {
            SnapshotHash = HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2.ComputeCanonicalOrderSnapshotHash(result.ResultingOrder)
        };
        return Validate(new HybridEdgePosDeliveryLifecycleOverlayV2(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            command.CreatedAtUtc,
            result.CourierTransition,
            result.StatusTransition,
            result.ItemTransitions,
            result.EventIntents,
            canonical));
    }

    /// <summary>
    /// The intermediate serializer buffer is zeroed once canonicalized. The caller owns the
    /// returned array.
    /// </summary>
    internal byte[] GetCanonicalJsonUtf8()
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(this);
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    internal string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try { return CanonicalJsonV1.ComputeSha256Hex(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The input must be byte-identical to its own canonical form. For example, any input that
    /// canonicalization would alter is rejected before deserialization. Different lengths also fail
    /// FixedTimeEquals.
    /// </summary>
    internal static HybridEdgePosDeliveryLifecycleOverlayV2 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        var rawArray = canonicalUtf8.ToArray();
        // Starts as an empty array so the finally block can zero it even when canonicalization
        // throws.
        var canonicalArray = Array.Empty<byte>();
        try
        {
            canonicalArray = CanonicalJsonV1.CanonicalizeToUtf8(rawArray);
            if (!CryptographicOperations.FixedTimeEquals(rawArray, canonicalArray))
            {
                throw Invalid();
            }

            return Validate(JsonSerializer.Deserialize<HybridEdgePosDeliveryLifecycleOverlayV2>(rawArray)
                ?? throw Invalid());
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException
                or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawArray);
            CryptographicOperations.ZeroMemory(canonicalArray);
        }
    }

    private static HybridEdgePosDeliveryLifecycleOverlayV2 Validate(HybridEdgePosDeliveryLifecycleOverlayV2 value)
    {
        // OperationId must be a non-empty hyphenated "D" GUID, and the timestamp must be UTC with
        // a zero offset. The version must advance by exactly one: previous 4 requires resulting 5,
        // and the order snapshot version must also be 5. Default (uninitialized) arrays fail,
        // while empty arrays pass. Every event intent must carry this operation id, this timestamp
        // and the resulting order's id.
        if (!Guid.TryParseExact(value.OperationId, "D", out var operationId)
            || operationId == Guid.Empty
            || !IsSha(value.CommandSha256)
            || !IsSha(value.KernelResultSha256)
            || value.PreviousVersion <= 0
            || value.ResultingVersion != checked(value.PreviousVersion + 1)
            || value.OccurredAtUtc == default
            || value.OccurredAtUtc.Offset != TimeSpan.Zero
            || value.ResultingOrder is null
            || value.ResultingOrder.Version != value.ResultingVersion
            || value.ItemTransitions.IsDefault
            || value.EventIntents.IsDefault
            || value.ItemTransitions.Any(item => item.ResultingItemVersion != checked(item.PreviousItemVersion + 1))
            || value.EventIntents.Any(intent =>
                !string.Equals(intent.OperationStableSyncId, value.OperationId, StringComparison.Ordinal)
                || intent.OccurredAtUtc != value.OccurredAtUtc
                || !string.Equals(intent.OrderStableSyncId, value.ResultingOrder.OrderStableSyncId, StringComparison.Ordinal)))
        {
            throw Invalid();
        }

        return value;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so an uppercase digest or a 63-character string
    /// fails.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(static character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The delivery lifecycle overlay is invalid.", inner);
}
