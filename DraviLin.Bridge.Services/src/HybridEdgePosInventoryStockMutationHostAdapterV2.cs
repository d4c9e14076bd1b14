/*
 * Routes inventory stock-mutation intake requests through a small set of helpers. A matcher
 * selects requests by entity and operation type. A parser turns the JSON payload into a typed
 * payload that must agree with the request's entity id and base version. Mapping helpers then
 * build the kernel command or canonical bytes from that payload. A resolver maps each intake
 * result to an HTTP status, phrase and finality flag, and two predicates decide when a refused
 * physical count withholds the no-commit proof.
 */
using System.IO;

namespace DraviLin.Bridge.Services;

using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;

internal static class HybridEdgePosInventoryStockMutationHostAdapterV2
{
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "inventory-item"
        && request.OperationType == "inventory.stock-mutation";

    /// <summary>
    /// Holds only for refused results: either the result already says so, or the refusal is a 503
    /// or the requires-online reason and the request re-parses as a PhysicalCount. A
    /// ManualAdjustment refused with 503 therefore yields false.
    /// </summary>
    internal static bool WithholdsNoCommitProof(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosInventoryStockMutationIntakeResultV2 result,
        int statusCode) =>
        !result.IsAccepted
        && (result.WithholdsNoCommitProof
            || ((statusCode == 503
                    || result.Reason == "edge_pos_inventory_stock_mutation_requires_online")
                && HybridEdgePosInventoryStockMutationCommandParserV2.TryParse(
                    request,
                    out var command)
                && command?.Action == nameof(PosInventoryStockAction.PhysicalCount)));

    /// <summary>
    /// Works from a raw command type and payload rather than a parsed request; only 422 or 503
    /// qualify, and the payload's "action" must be a string exactly equal to "PhysicalCount", so a
    /// lowercase or numeric action yields false.
    /// </summary>
    internal static bool WithholdsNoCommitProofForRefusedCountLine(
        string commandType,
        JsonElement payload,
        int statusCode) =>
        (statusCode == 422 || statusCode == 503)
        && string.Equals(
            commandType,
            "inventory.stock-mutation",
            StringComparison.Ordinal)
        && payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty("action", out var action)
        && action.ValueKind == JsonValueKind.String
        && action.ValueEquals(nameof(PosInventoryStockAction.PhysicalCount));

    /// <summary>
    /// Only 202 and the fallback 503 are non-final; any reason not listed falls to 503. Example:
    /// "edge_pos_inventory_count_stock_conflict" resolves to (409, "Conflict", true).
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase, bool IsFinal) Resolve(
        HybridEdgePosInventoryStockMutationIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted", false);
        }
        return result.Reason switch
        {
            "edge_pos_inventory_stock_mutation_body_invalid" =>
                (400, "Bad Request", true),
            "edge_pos_inventory_stock_mutation_acquisition_binding_rejected"
            or "edge_pos_inventory_stock_mutation_capability_lease_rejected" =>
                (403, "Forbidden", true),
            "edge_pos_inventory_stock_mutation_kernel_rejected"
            or "edge_pos_inventory_count_stock_conflict"
            or "edge_pos_inventory_stock_mutation_journal_conflict" =>
                (409, "Conflict", true),
            "edge_pos_inventory_stock_mutation_requires_online" =>
                (422, "Unprocessable Entity", true),
            _ => (503, "Service Unavailable", false)
        };
    }
}

internal sealed record HybridEdgePosInventoryStockMutationExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosInventoryStockMutationResult KernelResult);

internal static class HybridEdgePosInventoryStockMutationCommandParserV2
{
    /// <summary>
    /// Malformed input returns false instead of throwing, because the listed exception types are
    /// caught; only a null request throws. The payload is set only on success.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosInventoryStockMutationPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        var rawBody = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            rawBody = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            // The payload's raw text is re-encoded and canonicalized, so parsing always runs on
            // the canonical form of the client's JSON.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(rawBody);
            var value = HybridEdgePosInventoryStockMutationPayloadV1.Parse(canonical);
            // The envelope must agree with the body. EntityId must equal ItemStableSyncId
            // ordinally, and BaseVersion must be plain digits, because NumberStyles.None rejects
            // signs and whitespace. Example: BaseVersion "7" passes against ExpectedItemVersion 7,
            // while " 7" or "+7" fails.
            if (!string.Equals(
                    request.EntityId,
                    value.ItemStableSyncId,
                    StringComparison.Ordinal)
                || !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var baseVersion)
                || baseVersion != value.ExpectedItemVersion)
            {
                return false;
            }
            payload = value;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or FormatException
            or OverflowException
            or JsonException)
        {
            return false;
        }
        finally
        {
            // Both buffers are zeroed on every exit, including the false and catch returns; if
            // encoding threw, the still-empty arrays are zeroed harmlessly.
            CryptographicOperations.ZeroMemory(rawBody);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    internal static PosInventoryStockMutationCommand ToKernelCommand(
        HybridEdgePosInventoryStockMutationPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Unlike item kind and action, an unrecognised NegativeStockPolicy does not throw: any
        // string other than exactly "ClampToZero" becomes Reject.
        return new PosInventoryStockMutationCommand(
            payload.ItemStableSyncId,
            MapItemKind(payload.ItemKind),
            payload.ExpectedItemVersion,
            payload.ExpectedInventorySnapshotSha256,
            MapAction(payload.Action),
            payload.QuantityDelta,
            payload.Reason,
            payload.Note,
            payload.NegativeStockPolicy == nameof(
                    PosInventoryNegativeStockPolicy.ClampToZero)
                ? PosInventoryNegativeStockPolicy.ClampToZero
                : PosInventoryNegativeStockPolicy.Reject,
            payload.ParentProductStableSyncId);
    }

    internal static byte[] CreateCanonicalPayload(
        HybridEdgePosInventoryStockMutationPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Rebuilds canonical bytes from the parsed field values, passed in alphabetical order of
        // their names.
        return HybridEdgePosInventoryStockMutationPayloadV1.CreateCanonicalPayload(
            payload.Action,
            payload.ExpectedInventorySnapshotSha256,
            payload.ExpectedItemVersion,
            payload.ItemKind,
            payload.ItemStableSyncId,
            payload.NegativeStockPolicy,
            payload.Note,
            payload.ParentProductStableSyncId,
            payload.QuantityDelta,
            payload.Reason);
    }

    /// <summary>
    /// Accepts only exact, case-sensitive enum names; "product" or "Variant" throws
    /// InvalidDataException.
    /// </summary>
    internal static PosInventoryItemKind MapItemKind(string itemKind) => itemKind switch
    {
        nameof(PosInventoryItemKind.Product) => PosInventoryItemKind.Product,
        nameof(PosInventoryItemKind.ProductVariant) =>
            PosInventoryItemKind.ProductVariant,
        nameof(PosInventoryItemKind.Ingredient) =>
            PosInventoryItemKind.Ingredient,
        _ => throw new InvalidDataException(
            "The inventory item kind is not canonical.")
    };

    /// <summary>
    /// Same exact-name rule for actions; called from ToKernelCommand, where an unknown action
    /// throws rather than returning false.
    /// </summary>
    private static PosInventoryStockAction MapAction(string action) => action switch
    {
        nameof(PosInventoryStockAction.ManualAdjustment) =>
            PosInventoryStockAction.ManualAdjustment,
        nameof(PosInventoryStockAction.RecordWaste) =>
            PosInventoryStockAction.RecordWaste,
        nameof(PosInventoryStockAction.PhysicalCount) =>
            PosInventoryStockAction.PhysicalCount,
        _ => throw new InvalidDataException(
            "The inventory stock mutation action is not canonical.")
    };
}
