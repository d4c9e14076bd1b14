/*
 * Decides how acked inventory stock mutations relate to cloud aggregate versions. IsDelta asks the
 * delta rule whether an overlay applies on current stock under either the "Reject" or the
 * "ClampToZero" policy. Covers compares a signed version against a cloud version.
 * ReadRebasedCloudVersion accepts a dispatch result only when it is a well-formed "rebased"
 * inventory stock-mutation result for the same operation, and then returns its cloud aggregate
 * version. ReadRebasedCloudVersionsAsync applies that check to the verified terminal
 * acknowledgement of each acked overlay entry and returns a map from operation id to cloud
 * version.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeInventoryStockCloudCoverageV1
{
    internal const string AggregateType = "inventory-item";

    internal static bool IsDelta(HybridEdgePosInventoryStockMutationOverlayV2 overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        // The rule is told whether the overlay has a parent product, which is true whenever
        // ParentProductStableSyncId is set.
        var parent = overlay.ParentProductStableSyncId is not null;
        return HybridEdgeInventoryStockDeltaRuleV1.AppliesOnCurrentStock(
                overlay.Action, overlay.Reason, overlay.ItemKind, "Reject", parent) ||
               HybridEdgeInventoryStockDeltaRuleV1.AppliesOnCurrentStock(
                overlay.Action, overlay.Reason, overlay.ItemKind, "ClampToZero", parent);
    }

    /// <summary>
    /// Equal versions count as covered. For example, signed 7 against cloud 7 gives true, and
    /// signed 6 against cloud 7 gives false.
    /// </summary>
    internal static bool Covers(long signedVersion, long cloudVersion)
    {
        return signedVersion >= cloudVersion;
    }

    /// <summary>
    /// A null response, or one whose operation id differs under ordinal comparison, yields null
    /// without inspecting the result.
    /// </summary>
    internal static long? ReadRebasedCloudVersion(
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        string operationId) => response is not null &&
        string.Equals(response.OperationId, operationId, StringComparison.Ordinal)
        ? ReadRebasedCloudVersion(response.Disposition, response.CanonicalResultJson,
            response.ResultingAggregateVersion, operationId)
        : null;

    internal static long? ReadRebasedCloudVersion(
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string? canonicalResultJson,
        long? signedResultingVersion,
        string operationId)
    {
        // Only Applied or Replayed dispositions with a non-empty result JSON are inspected; every
        // other case yields null.
        if (disposition is not (HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
            canonicalResultJson is not { Length: > 0 } json) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Every field must match exactly. The cloud version must be positive, the base version
            // must lie between 0 and the cloud version, and a signed resulting version, if
            // present, must equal the cloud version. For example, cloud 12, base 10 and signed 12
            // return 12, while signed 11 or base 13 return null.
            if (root.ValueKind != JsonValueKind.Object ||
                !IsString(root, "status", "rebased") ||
                !IsString(root, "aggregateType", AggregateType) ||
                !IsString(root, "commandType", "inventory.stock-mutation") ||
                !IsString(root, "operationId", operationId) ||
                !root.TryGetProperty("cloudAggregateVersion", out var cloudNode) ||
                cloudNode.ValueKind != JsonValueKind.Number ||
                !cloudNode.TryGetInt64(out var cloud) || cloud <= 0 ||
                !root.TryGetProperty("cloudBaseAggregateVersion", out var baseNode) ||
                baseNode.ValueKind != JsonValueKind.Number ||
                !baseNode.TryGetInt64(out var cloudBase) || cloudBase < 0 || cloudBase > cloud ||
                signedResultingVersion is { } signed && signed != cloud)
                return null;
            return cloud;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like any other mismatch and yields null instead of
            // throwing.
            return null;
        }
    }

    internal static async Task<ImmutableDictionary<string, long>> ReadRebasedCloudVersionsAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        IEnumerable<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeCommandDispatchResponseVerifierV2? verifier,
        IHybridEdgeCommandJournalV2Protector? protector,
        CancellationToken cancellationToken)
    {
        var result = ImmutableDictionary.CreateBuilder<string, long>(StringComparer.Ordinal);
        // Without a verifier, no acknowledgements are read and the map is empty.
        if (verifier is null) return result.ToImmutable();
        // Only acked inventory stock-mutation entries are considered, and each operation id is
        // read once even if it appears in several entries.
        foreach (var operationId in entries
                     .Where(entry => entry.AggregateType == AggregateType &&
                                     entry.CommandType == "inventory.stock-mutation" &&
                                     entry.TransportState == "acked")
                     .Select(entry => entry.OperationId)
                     .Distinct(StringComparer.Ordinal))
        {
            HybridEdgeVerifiedCommandDispatchResponseV2? response;
            try
            {
                response = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                        connection, transaction, operationId, verifier, protector,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // An operation whose stored acknowledgement is unreadable is skipped, so one bad
                // record does not fail the whole read.
                continue;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A cryptographic failure on one operation is likewise skipped rather than
                // aborting the loop.
                continue;
            }

            // A null response is handled by the overload, which returns null, so that operation is
            // left out of the map.
            if (ReadRebasedCloudVersion(response, operationId) is { } cloudVersion)
                result[operationId] = cloudVersion;
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// The property must be a JSON string equal to the expected value under ordinal comparison;
    /// numbers or other kinds never match.
    /// </summary>
    private static bool IsString(JsonElement root, string name, string expected)
    {
        return root.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String &&
               string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }
}
