/*
 * Defines the contract for a local journal that accepts payment commands, hands them out as
 * dispatch claims and reports their status, along with static helpers that work on the canonical
 * payment operation body. Create checks an intake request against its draft, writes a fixed JSON
 * shape, canonicalizes it and caps its size. ComputeSha256 and FixedTimeEqualsSha256 hash those
 * bodies and compare the hashes. The revision binding helpers rewrite a body to a new order
 * revision, and IsExactRequestedPayment uses that to test whether a stored body matches a request
 * made at another revision. Many interface members have default bodies returning false, null, zero
 * or empty, so an implementation overrides only what it supports.
 */
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Status of one receipt as returned by ReadStatusAsync. ResultSha256 is a plain string, so
/// FixedTimeEqualsSha256 treats it as a match only when it is exactly 64 lowercase hex characters.
/// </summary>
internal sealed record HybridEdgeLocalCurrentPaymentJournalStatusV1(
    string ReceiptId,
    string OperationId,
    string IdempotencyKey,
    long LocalSequence,
    string TransportState,
    string UpdatedAtUtc,
    string ResultSha256,
    string CommandType,
    string OrderStableSyncId);

/// <summary>
/// Members with bodies here are defaults: they report nothing pending, nothing found and nothing
/// requeued, so callers get a conservative answer from journals that do not implement them.
/// </summary>
internal interface IHybridEdgeLocalCurrentPaymentJournalV1
{
    Task<HybridEdgeLocalCurrentPaymentJournalAppendResultV1> AppendAcceptedAsync(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result means nothing was claimable, and the batch default below uses null as its stop
    /// signal.
    /// </summary>
    Task<HybridEdgeLocalCurrentPaymentDispatchClaimV1?> ClaimNextPendingAsync(
        string dispatcherId,
        CancellationToken cancellationToken = default);

    Task CompleteClaimAsync(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentDispatchCompletionV1 completion,
        CancellationToken cancellationToken = default);

    Task<HybridEdgeLocalCurrentPaymentJournalStatusV1?> ReadStatusAsync(
        string receiptId,
        CancellationToken cancellationToken = default);

    Task<bool> HasPendingAsync(CancellationToken cancellationToken = default);

    // A workflow that the Cloud has classified as a deterministic non-success request
    // must be left paused. Rows under an explicit recovery quarantine belong to
    // the bootstrap arbitration step instead of blocking that very bootstrap.
    Task<bool> HasCloudRejectedCashMovementAsync(
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        CancellationToken cancellationToken = default,
        string? operationId = null) => Task.FromResult(false);

    Task<bool> HasOnlyLocalWorkflowAdvancesAsync(
        LocalCurrentOrderKey key,
        long requestedRevision,
        long currentRevision,
        CancellationToken cancellationToken = default,
        bool allowPayments = false) => Task.FromResult(false);

    Task<HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1?> ReadAcceptedAsync(
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1 request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1?>(null);

    // Separate secret-free contract used to schedule local-current work without
    // consulting the generic command receipt table as if it owned current orders.
    Task<HybridEdgeCommandDispatchNextDue?> ReadNextLocalCurrentPaymentDueAsync(
        CancellationToken cancellationToken = default) => Task.FromResult<HybridEdgeCommandDispatchNextDue?>(null);

    // Default implementation preserves legacy test doubles. The SQLite journal
    // overrides this to apply the bounded throughput lease operation atomically.
    async Task<IReadOnlyList<HybridEdgeLocalCurrentPaymentDispatchClaimV1>> ClaimBatchPendingAsync(
        string dispatcherId,
        int maximumBatchSize,
        CancellationToken cancellationToken = default)
    {
        // Only batch sizes 1 through 32 are accepted, so 0 or 33 throws before any claim is made.
        if (maximumBatchSize is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(maximumBatchSize));
        var claims = new List<HybridEdgeLocalCurrentPaymentDispatchClaimV1>(maximumBatchSize);
        // Each pass is a separate ClaimNextPendingAsync call, so other claimers can interleave
        // between passes. A null result ends the batch early, and an empty list means nothing was
        // pending.
        while (claims.Count < maximumBatchSize)
        {
            var claim = await ClaimNextPendingAsync(dispatcherId, cancellationToken).ConfigureAwait(false);
            if (claim is null) break;
            claims.Add(claim);
        }
        return claims;
    }

    Task<bool> TryRequeueSingleRecoverableCashPaymentAsync(
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    // A terminal review reversal is not ordinary recoverable money. The owner
    // operation is envelope-bindable only, and a future rebase candidate is read
    // independently for the same order.
    Task<HybridEdgeLocalCurrentReversalRecoveryCandidateV1?> ReadRecoverableReversalAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<HybridEdgeLocalCurrentReversalRecoveryCandidateV1?>(null);

    /// <summary>
    /// Passes an isCurrentSession callback; the default body never calls it and returns false.
    /// </summary>
    Task<bool> TryRequeueRecoverableReversalAsync(
        HybridEdgeLocalCurrentReversalRecoveryCandidateV1 candidate,
        Func<bool> isCurrentSession,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    Task<HybridEdgeLocalCurrentReversalRebaseCandidateV1?> ReadReversalRebaseCandidateAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<HybridEdgeLocalCurrentReversalRebaseCandidateV1?>(null);

    Task<bool> TryRequeueReversalForRebaseAsync(
        HybridEdgeLocalCurrentReversalRebaseCandidateV1 candidate,
        Func<bool> isCurrentSession,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    Task<HybridEdgeLocalCurrentPaymentRebaseCandidateV1?> ReadPaymentRebaseCandidateAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<HybridEdgeLocalCurrentPaymentRebaseCandidateV1?>(null);

    Task<bool> TryRequeuePaymentForRebaseAsync(
        HybridEdgeLocalCurrentPaymentRebaseCandidateV1 candidate,
        Func<bool> isCurrentSession,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>
    /// The defaults for the money requeue queries report "not spent" and a count of 0.
    /// </summary>
    Task<bool> IsMoneyRequeueSpentAsync(
        string operationId,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    Task<IReadOnlyList<HybridEdgeLocalCurrentEndedReturnV1>>
        EndReturnsOfNotAppliedPaymentsAsync(
            int businessId,
            string nodeId,
            CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<HybridEdgeLocalCurrentEndedReturnV1>>(Array.Empty<HybridEdgeLocalCurrentEndedReturnV1>());

    Task<IReadOnlyList<HybridEdgeLocalCurrentExpiredMoneyQuarantineV1>>
        ExpireOldMoneyQuarantinesAsync(
            int businessId,
            string nodeId,
            CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<HybridEdgeLocalCurrentExpiredMoneyQuarantineV1>>(Array.Empty<HybridEdgeLocalCurrentExpiredMoneyQuarantineV1>());

    Task<int> ReadMoneyRequeueCountAsync(
        string operationId,
        CancellationToken cancellationToken = default) => Task.FromResult(0);
}

internal static class HybridEdgeLocalCurrentPaymentCanonicalOperationV1
{
    internal static byte[] Create(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosPaymentCommandDraftV2 draft)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(draft);
        // Two bindings are accepted. The first is an "order" entity whose id is the draft's order
        // stable sync id. The second is a "payment" entity whose id is the operation id itself.
        var entityBindingMatches = (request.EntityType.Equals("order", StringComparison.Ordinal) &&
                string.Equals(request.EntityId, draft.OrderStableSyncId, StringComparison.Ordinal)) ||
            (request.EntityType.Equals("payment", StringComparison.Ordinal) &&
                string.Equals(request.EntityId, request.OperationId, StringComparison.Ordinal));
        // The operation id must equal the payment stable sync id and the operation type must equal
        // the command type. The branch must be null, and the creation time must be present,
        // non-default and at zero offset. For example, a time with a +02:00 offset throws even
        // when it names the same instant.
        if (!string.Equals(request.OperationId, draft.PaymentStableSyncId, StringComparison.Ordinal) ||
            !entityBindingMatches ||
            !string.Equals(request.OperationType, draft.CommandType, StringComparison.Ordinal) ||
            request.BranchId != null || request.CreatedAtUtc is not { } createdAt ||
            createdAt == default || createdAt.Offset != TimeSpan.Zero)
            throw new InvalidDataException(
                "The local-current payment operation binding is invalid.");

        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WriteString("operationId", request.OperationId);
            writer.WriteNull("branchId");
            // Whichever entity binding the request used, the body always records the payment
            // itself as the entity. Order-bound and payment-bound requests for the same operation
            // therefore yield the same bytes and the same hash.
            writer.WriteString("entityType", "payment");
            writer.WriteString("entityId", request.OperationId);
            writer.WriteString("operationType", request.OperationType);
            writer.WriteString("baseVersion", request.BaseVersion);
            writer.WritePropertyName("payload");
            request.Payload.WriteTo(writer);
            writer.WriteString("idempotencyKey", request.IdempotencyKey);
            writer.WriteNumber("schemaVersion", request.SchemaVersion);
            // The round-trip "O" format of the UTC time keeps the full tick precision in the
            // canonical body.
            writer.WriteString("createdAtUtc", createdAt.UtcDateTime.ToString("O"));
            writer.WriteEndObject();
        }
        var canonical = output.ToArray();
        try
        {
            var value = CanonicalJsonV1.CanonicalizeToUtf8(canonical);
            // An empty result or one over 65536 bytes is rejected. The rejected buffer is zeroed
            // before the throw because the caller never receives it.
            if (value.Length is > 65536 or 0)
            {
                CryptographicOperations.ZeroMemory(value);
                throw new InvalidDataException("The local-current payment operation is oversized.");
            }

            return value;
        }
        finally
        {
            // The uncanonicalized writer output is zeroed on every path, including the throws
            // above.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form IsSha256 accepts. An empty body throws
    /// instead of hashing.
    /// </summary>
    internal static string ComputeSha256(ReadOnlySpan<byte> value)
    {
        if (value.IsEmpty) throw new ArgumentException(
            "A canonical local-current payment body is required.", nameof(value));
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Either argument failing IsSha256 returns false, so null, uppercase hex or a wrong length
    /// never match, even against an identical string. Valid pairs are compared in constant time
    /// over their ASCII bytes.
    /// </summary>
    internal static bool FixedTimeEqualsSha256(string? left, string? right)
    {
        if (!IsSha256(left) || !IsSha256(right)) return false;
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left!);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right!);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    internal static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

internal static class HybridEdgeLocalCurrentPaymentReversalAuthorizationV1
{
    /// <summary>
    /// The role snapshot must first validate against the lease's permissions hash, business, user
    /// and role version, and a failed or null role denies refunds. An owner or super-admin flag
    /// then grants the refund outright. Otherwise the permissions array must hold the exact string
    /// "CanIssueRefund".
    /// </summary>
    internal static bool HasRefundPermission(LocalNodeDeviceLeaseValidationResult lease)
    {
        if (!LocalNodeRoleSnapshotIntegrity.TryValidate(
            lease.RoleSnapshotJson, lease.PermissionsHash, lease.BusinessId, lease.UserId,
            lease.RoleVersion, out var role) || role is null)
            return false;
        if (IsTruthy(role["isBusinessOwner"]) || IsTruthy(role["isSuperAdmin"])) return true;
        return role["permissions"] is System.Text.Json.Nodes.JsonArray permissions &&
            permissions.Any(static value => value is System.Text.Json.Nodes.JsonValue text &&
                text.TryGetValue<string>(out var permission) &&
                string.Equals(permission, "CanIssueRefund", StringComparison.Ordinal));
    }

    /// <summary>
    /// Only a JSON boolean true counts as set. The string "true" or the number 1 does not.
    /// </summary>
    private static bool IsTruthy(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue json && json.TryGetValue<bool>(out var result) && result;
}

// A provisional payment has delta=0. Valid guards require exhausting it into an
// allocation; allowing zero-delta transitions would let one tender id consume unbounded
// revisions. This narrow class remains first-class, but recovery rebases it by revision alone.
internal static class HybridEdgeLocalCurrentPaymentRevisionBinding
{
    /// <summary>
    /// True only for a cash-created or manual-created operation whose payload has a paidItems array
    /// with zero elements. A missing paidItems, or one that is not an array, gives false.
    /// GetProperty throws if operationType or payload is absent.
    /// </summary>
    internal static bool IsUnallocatedTender(byte[] canonicalPayment)
    {
        using var document = System.Text.Json.JsonDocument.Parse(canonicalPayment);
        var root = document.RootElement;
        return root.GetProperty("operationType").GetString() is
                "payment.cash-created" or "payment.manual-created" &&
            root.GetProperty("payload").TryGetProperty("paidItems", out var paidItems) &&
            paidItems.ValueKind == System.Text.Json.JsonValueKind.Array && paidItems.GetArrayLength() == 0;
    }

    internal static byte[] Bind(byte[] canonicalPayment, long revision)
    {
        // The revision must lie in 1 through long.MaxValue - 1, so 0, negatives and long.MaxValue
        // throw.
        if (revision <= 0 || revision == long.MaxValue) throw new ArgumentOutOfRangeException(nameof(revision));
        var value = System.Text.Json.Nodes.JsonNode.Parse(canonicalPayment)!.AsObject();
        // The same revision is written twice, once as a string in baseVersion and once as a number
        // in payload.expectedOrderVersion. For example, revision 7 gives "7" and 7. The result is
        // then canonicalized again, so binding the same body and revision always yields the same
        // bytes.
        value["baseVersion"] = revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        value["payload"]!["expectedOrderVersion"] = revision;
        var serialized = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(serialized);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized);
        }
    }

    internal static bool IsExactRequestedPayment(
        byte[] boundPayment,
        long boundRevision,
        long? originalRevision,
        byte[] requestedPayment,
        long requestedRevision)
    {
        // With no original revision, the requested revision must equal the bound revision, and the
        // stored body is compared as it is. With an original revision, it must equal the requested
        // revision and fall in 1 through boundRevision - 1. For example, bound 5 with original 3
        // accepts a request at 3, but rejects one at 5 or at 4.
        if (originalRevision.GetValueOrDefault(boundRevision) != requestedRevision ||
            (originalRevision is { } old && (old <= 0 || old >= boundRevision))) return false;
        // With an original revision, the stored body is rebound to the requested revision so that
        // both sides carry the same baseVersion and expectedOrderVersion before the comparison.
        var bound = originalRevision is null ? boundPayment : Bind(boundPayment, requestedRevision);
        try
        {
            // A length difference returns false without comparing contents.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(bound, requestedPayment);
        }
        finally
        {
            // Only the copy made by Bind is zeroed; boundPayment belongs to the caller and is left
            // as it is.
            if (originalRevision is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bound);
        }
    }
}
