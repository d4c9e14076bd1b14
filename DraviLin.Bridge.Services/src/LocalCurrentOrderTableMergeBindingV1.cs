/*
 * Turns a typed order command of type table-merge or items-moved into a binding of two order keys,
 * each with an expected revision. TryCreate first checks the command envelope, then parses its
 * canonical JSON payload. The payload must name two distinct orders with canonical lowercase GUID
 * ids and positive revisions. The source must match the command's aggregate id and expected
 * version. Any rule broken, or malformed JSON, yields false rather than an exception, and the
 * payload bytes are wiped on every exit path.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Value-equality key. Both source and target keys take BusinessId and NodeId from the same
/// command, so they differ only by order id.
/// </summary>
internal readonly record struct LocalCurrentOrderKey
{
    public LocalCurrentOrderKey(int BusinessId, string NodeId, string OrderStableSyncId)
    {
        this.BusinessId = BusinessId;
        this.NodeId = NodeId;
        this.OrderStableSyncId = OrderStableSyncId;
    }

    public int BusinessId { get; init; }

    public string NodeId { get; init; }

    public string OrderStableSyncId { get; init; }
}

internal sealed record LocalCurrentOrderTableMergeBindingV1
{
    /// <summary>
    /// Property names are matched exactly, since JsonElement.TryGetProperty compares
    /// case-sensitively.
    /// </summary>
    private const string SourceOrderKey = "sourceOrderSyncId";
    private const string TargetOrderKey = "targetOrderSyncId";
    private const string ExpectedSourceKey = "expectedSourceOrderVersion";
    private const string ExpectedTargetKey = "expectedTargetOrderVersion";

    public LocalCurrentOrderTableMergeBindingV1(
        LocalCurrentOrderKey SourceKey,
        long ExpectedSourceRevision,
        LocalCurrentOrderKey TargetKey,
        long ExpectedTargetRevision)
    {
        this.SourceKey = SourceKey;
        this.ExpectedSourceRevision = ExpectedSourceRevision;
        this.TargetKey = TargetKey;
        this.ExpectedTargetRevision = ExpectedTargetRevision;
    }

    public LocalCurrentOrderKey SourceKey { get; init; }

    public long ExpectedSourceRevision { get; init; }

    public LocalCurrentOrderKey TargetKey { get; init; }

    public long ExpectedTargetRevision { get; init; }

    internal static bool TryCreate(
        HybridEdgeTypedPosCommandV2 command,
        out LocalCurrentOrderTableMergeBindingV1? binding)
    {
        binding = null;

        // A missing expected version, or one equal to 0 or long.MaxValue, rejects the command, and
        // so does a non-null BranchId.
        if (command is null ||
            command.CommandType is not ("order.table-merge-requested" or "order.items-moved") ||
            !string.Equals(command.AggregateType, "order", StringComparison.Ordinal) ||
            command.BranchId is not null ||
            (command.ExpectedAggregateVersion is not { } expectedAggregateVersion ||
             expectedAggregateVersion <= 0 ||
             expectedAggregateVersion == long.MaxValue))
        {
            return false;
        }

        var payloadBytes = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(
                payloadBytes,
                default(JsonDocumentOptions));
            var root = document.RootElement;
            // For example, an envelope expected version of 7 with expectedSourceOrderVersion 8
            // returns false. Identical source and target ids are also refused.
            if (root.ValueKind != JsonValueKind.Object ||
                !TryReadCanonicalId(root, SourceOrderKey, out var sourceOrderSyncId) ||
                !TryReadCanonicalId(root, TargetOrderKey, out var targetOrderSyncId) ||
                !TryReadPositiveRevision(root, ExpectedSourceKey, out var expectedSourceRevision) ||
                !TryReadPositiveRevision(root, ExpectedTargetKey, out var expectedTargetRevision) ||
                string.Equals(sourceOrderSyncId, targetOrderSyncId, StringComparison.Ordinal) ||
                !string.Equals(sourceOrderSyncId, command.AggregateId, StringComparison.Ordinal) ||
                expectedSourceRevision != expectedAggregateVersion)
            {
                return false;
            }

            // The target revision is only checked for range; nothing in the envelope cross-checks
            // it.
            binding = new LocalCurrentOrderTableMergeBindingV1(
                new LocalCurrentOrderKey(command.BusinessId, command.NodeId, sourceOrderSyncId),
                expectedSourceRevision,
                new LocalCurrentOrderKey(command.BusinessId, command.NodeId, targetOrderSyncId),
                expectedTargetRevision);
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is turned into false; other exceptions propagate.
            return false;
        }
        finally
        {
            // Runs after the return statements too, so the payload bytes are cleared on success
            // and failure alike.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    private static bool TryReadCanonicalId(
        JsonElement root,
        string propertyName,
        out string value)
    {
        value = null!;
        if (!root.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var candidate = property.GetString();
        // The round-trip comparison enforces lowercase "D" form: an uppercase GUID parses but
        // formats back in lowercase, so it is rejected. The all-zero GUID is refused as well.
        if (candidate is null ||
            !Guid.TryParseExact(candidate, "D", out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(parsed.ToString("D"), candidate, StringComparison.Ordinal))
        {
            return false;
        }

        value = candidate;
        return true;
    }

    private static bool TryReadPositiveRevision(
        JsonElement root,
        string propertyName,
        out long value)
    {
        value = 0;
        // TryGetInt64 fails for fractional numbers such as 3.5 and for values beyond the Int64
        // range.
        if (!root.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out value))
        {
            return false;
        }

        // Accepts only 1 through long.MaxValue minus 1, the same range the envelope version must
        // satisfy.
        return value > 0 && value < long.MaxValue;
    }
}
