using System.Buffers;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact, side-effect-free context consumed by canonical POS order persistence.
/// It is strictly versioned.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosKitchenItemWorkflowOverlayV2(
    // "o": the exact structured command operation that produced this result.
    [property: JsonPropertyName("o")] string OperationId,
    // "a": stable identity of the order whose preparation changed.
    [property: JsonPropertyName("a")] string OrderStableSyncId,
    // "c": exact Contracts-canonical command SHA. JSON text is not identity.
    [property: JsonPropertyName("c")] string CommandSha256,
    // "h": kernel-computed item-workflow result SHA.
    [property: JsonPropertyName("h")] string KernelResultSha256,
    // "p": order version immediately before this single result.
    [property: JsonPropertyName("p")] long PreviousVersion,
    // "r": single order version produced by this result.
    [property: JsonPropertyName("r")] long ResultingVersion,
    // "t": creation time of the command that produced this result.
    [property: JsonPropertyName("t")] DateTimeOffset OccurredAtUtc,
    // "s": resulting order status.
    [property: JsonPropertyName("s")] string ResultingStatus,
    // "d": resulting delivery work status.
    [property: JsonPropertyName("d")] string ResultingDeliveryStatus,
    // "b": resulting sticky delivery-workflow bypass flag.
    [property: JsonPropertyName("b")] bool ResultingDeliveryWorkflowBypassed,
    // "x": resulting physical shipment completion flag.
    [property: JsonPropertyName("x")] bool ResultingActuallyDelivered,
    // "i": changed-item preparation transitions.
    [property: JsonPropertyName("i")] ImmutableArray<HybridEdgePosKitchenItemWorkflowOverlayLineV2> Items,
    // "l": SHA when the read-only delivery snapshot/proof was resulting; else omitted.
    [property: JsonPropertyName("l"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ResultingDeliverySnapshotSha256 = null)
{
    internal const string ProjectionKind = "pos-kitchen-item-workflow-v1";

    /// <summary>Binds one validated exact result into one durable fact record.</summary>
    internal static HybridEdgePosKitchenItemWorkflowOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        // Only a completed result with an order, an order id and a result SHA can become a durable
        // fact; anything else is rejected before construction.
        if (result.Disposition != PosKitchenItemWorkflowDisposition.Accepted ||
            result.ResultingOrder is null ||
            result.OrderStableSyncId is null ||
            result.ResultSha256 is null)
        {
            throw Invalid();
        }

        // Construction goes through Validate, so a record built here obeys the same rules as one
        // read back through Parse.
        return Validate(new HybridEdgePosKitchenItemWorkflowOverlayV2(
            command.OperationId,
            result.OrderStableSyncId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            command.CreatedAtUtc,
            result.ResultingOrder.Status,
            result.ResultingOrder.DeliveryStatus,
            result.ResultingOrder.IsDeliveryWorkflowBypassed,
            result.ResultingOrder.IsActuallyDelivered,
            result.ItemTransitions
                .Select(static item => new HybridEdgePosKitchenItemWorkflowOverlayLineV2(
                    item.OrderItemStableSyncId,
                    item.PreviousItemVersion,
                    item.ResultingItemVersion,
                    item.ResultingPreparationStatus,
                    item.ResultingPreparationWorkflowBypassed))
                .ToImmutableArray(),
            evaluation.ResultingDeliverySnapshotSha256));
    }

    /// <summary>Canonical JSON bytes of this overlay, produced by Contracts.</summary>
    internal byte[] GetCanonicalJsonUtf8()
    {
        // Serialization uses the JsonPropertyName single-letter keys; the canonicalizer then fixes
        // key order and formatting, so the SHA does not depend on serializer output layout.
        var source = JsonSerializer.SerializeToUtf8Bytes(this);
        try { return CanonicalJsonV1.CanonicalizeToUtf8(source); }
        finally { CryptographicOperations.ZeroMemory(source); }
    }

    internal string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try { return CanonicalJsonV1.ComputeSha256Hex(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Parses only the exact Contracts canonical-JCS bytes. Equality is performed
    /// on raw bytes and is never a substitute for validating the typed invariant.
    /// </summary>
    internal static HybridEdgePosKitchenItemWorkflowOverlayV2 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        var sourceBytes = canonicalUtf8.ToArray();
        var canonicalBytes = Array.Empty<byte>();
        try
        {
            canonicalBytes = CanonicalJsonV1.CanonicalizeToUtf8(sourceBytes);
            // Re-canonicalizing and comparing bytes rejects any input that is valid JSON but not
            // in canonical form, such as reordered keys or extra whitespace, so one fact has
            // exactly one byte representation and one SHA.
            if (!CryptographicOperations.FixedTimeEquals(sourceBytes, canonicalBytes))
            {
                throw Invalid();
            }

            // Byte equality only proves canonical shape; the typed invariants are still checked
            // after deserialization.
            return Validate(JsonSerializer.Deserialize<HybridEdgePosKitchenItemWorkflowOverlayV2>(sourceBytes)
                ?? throw Invalid());
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            // Both buffers are cleared even on failure; canonicalBytes starts empty so clearing is
            // harmless when canonicalization throws.
            CryptographicOperations.ZeroMemory(sourceBytes);
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    private static HybridEdgePosKitchenItemWorkflowOverlayV2 Validate(
        HybridEdgePosKitchenItemWorkflowOverlayV2 value)
    {
        // Both ids must be lowercase-or-uppercase hyphenated "D" GUIDs and non-empty. The result
        // must advance the order by exactly one version, e.g. previous 7 gives resulting 8;
        // checked addition turns previous long.MaxValue into an OverflowException instead of a
        // wrapped value.
        if (!Guid.TryParseExact(value.OperationId, "D", out var operationId) ||
            operationId == Guid.Empty ||
            !Guid.TryParseExact(value.OrderStableSyncId, "D", out var orderStableSyncId) ||
            orderStableSyncId == Guid.Empty ||
            !IsSha(value.CommandSha256) ||
            !IsSha(value.KernelResultSha256) ||
            value.PreviousVersion <= 0 ||
            value.ResultingVersion != checked(value.PreviousVersion + 1) ||
            value.OccurredAtUtc == default ||
            value.OccurredAtUtc.Offset != TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(value.ResultingStatus) ||
            value.ResultingStatus.Length > 128 ||
            (value.ResultingDeliveryStatus is not null && value.ResultingDeliveryStatus.Length > 128) ||
            (value.ResultingDeliverySnapshotSha256 is not null && !IsSha(value.ResultingDeliverySnapshotSha256)) ||
            value.Items.IsDefaultOrEmpty ||
            value.Items.Length > 500 ||
            value.Items.Any(item => !item.IsValid()) ||
            value.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != value.Items.Length)
        {
            throw Invalid();
        }

        return value;
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase hex is rejected so a SHA has a single
    /// spelling.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The kitchen item-workflow overlay is invalid.", inner);
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosKitchenItemWorkflowOverlayLineV2(
    [property: JsonPropertyName("i")] string OrderItemStableSyncId,
    [property: JsonPropertyName("p")] long PreviousItemVersion,
    [property: JsonPropertyName("r")] long ResultingItemVersion,
    [property: JsonPropertyName("s")] string ResultingPreparationStatus,
    [property: JsonPropertyName("b")] bool ResultingPreparationWorkflowBypassed)
{
    // The post-item version must be previous + 1.
    internal bool IsValid() =>
        Guid.TryParseExact(OrderItemStableSyncId, "D", out var itemId) &&
        itemId != Guid.Empty &&
        PreviousItemVersion > 0 &&
        PreviousItemVersion < long.MaxValue &&
        ResultingItemVersion == PreviousItemVersion + 1 &&
        !string.IsNullOrWhiteSpace(ResultingPreparationStatus) &&
        ResultingPreparationStatus.Length <= 128;
}
