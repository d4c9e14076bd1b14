/*
 * Decides which payments read back from the historical source are the same payments already
 * recorded locally for one current order. Duplicate historical rows are dropped and refunds are
 * rewritten to point at the local payment. ReadEffectivePaymentFactsAsync collects alias pairs
 * (local operation id to a "payment:{business}:{id}" identity) from two resolvers and checks that
 * the pairs are one-to-one. It then checks the matching historical fact field by field with
 * IsExactHistoricalPaymentAlias and remaps refunds with TryRemapRefundAliases.
 * TryReadVerifiedPaymentAlias, TryReadCanonicalPaymentId and IsExactAliasSource check one stored
 * row and its JSON and build such an identity. Every rejection returns the untouched payments and
 * refunds with the third result argument false.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Builds the effective payment and refund sets for a snapshot; any check that fails keeps the
    /// input lists and sets the third argument to false, with a reason string where one is known
    /// and default aliases.
    /// </summary>
    private static async Task<EffectivePaymentFacts> ReadEffectivePaymentFactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderSnapshot snapshot,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds,
        CancellationToken cancellationToken)
    {
        // Historical facts are the candidates for removal; only these are searched when an alias
        // names a historical identity.
        var historical = payments.Where(payment => payment.SourceKind == "historical-api-domain-v1").ToArray();
        // Keyed by source operation id with ordinal comparison; ToDictionary throws if two
        // qualifying local payments share one id.
        var local = payments
            .Where(payment => payment.SourceKind == "local-operation" && IsPredecessorGuid(payment.SourceOperationId))
            .ToDictionary(payment => payment.SourceOperationId, StringComparer.Ordinal);
        // With no local payments there is nothing to alias, so the inputs pass through as accepted
        // with an empty alias list.
        if (local.Count == 0)
        {
            return new EffectivePaymentFacts(payments, refunds, true, null, []);
        }

        var aliases = await ResolveVerifiedPaymentAliasesAsync(
            connection,
            transaction,
            key,
            local,
            snapshot.Revision,
            cancellationToken).ConfigureAwait(false);
        // A null from the resolver is a failure signal, unlike an empty list, and stops the whole
        // reconciliation.
        if (aliases is null)
        {
            return new EffectivePaymentFacts(
                payments,
                refunds,
                false,
                "local-current-payment-ack-binding-incomplete",
                default);
        }

        var signedHistoryAliases = await ReadSignedPaymentHistoryAliasesAsync(
            connection,
            transaction,
            key,
            snapshot.Revision,
            local,
            historical,
            cancellationToken).ConfigureAwait(false);
        if (signedHistoryAliases is null)
        {
            return new EffectivePaymentFacts(payments, refunds, false, "local-current-signed-payment-history-binding-invalid", default);
        }
        // Both alias sources are checked together below, so a clash between them is caught as
        // ambiguity.
        aliases = aliases.Concat(signedHistoryAliases).ToArray();

        var removedIds = new HashSet<string>(StringComparer.Ordinal);
        var aliasedHistoricalIdentities = new HashSet<string>(StringComparer.Ordinal);
        var aliasByLocal = new Dictionary<string, string>(StringComparer.Ordinal);
        var localByAlias = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each pair must be unique in both directions: one local id per historical identity and
        // one historical identity per local id.
        foreach (var (localOperationId, historicalIdentity) in aliases)
        {
            // The same historical identity offered twice, even for the same local id, counts as
            // ambiguous.
            if (!aliasedHistoricalIdentities.Add(historicalIdentity))
            {
                return new EffectivePaymentFacts(payments, refunds, false, "local-current-payment-alias-ambiguous", default);
            }

            if (!aliasByLocal.TryAdd(localOperationId, historicalIdentity)
                || !localByAlias.TryAdd(historicalIdentity, localOperationId))
            {
                return new EffectivePaymentFacts(payments, refunds, false, "local-current-payment-alias-ambiguous", default);
            }

            // Take(2) is enough to tell zero, one or several matches apart without scanning for
            // all of them.
            var matches = historical.Where(payment => payment.HistoricalIdentity == historicalIdentity).Take(2).ToArray();
            // An alias with no historical row still stays in the maps, so refunds that name it are
            // remapped, but no payment is removed.
            if (matches.Length == 0)
            {
                continue;
            }

            // removedIds.Add also rejects two aliases that resolve to the same historical stable
            // id.
            if (matches.Length != 1
                || !IsExactHistoricalPaymentAlias(local[localOperationId], matches[0], refunds)
                || !removedIds.Add(matches[0].PaymentStableSyncId))
            {
                return new EffectivePaymentFacts(
                    payments,
                    refunds,
                    false,
                    "local-current-payment-history-facts-mismatch",
                    default);
            }
        }

        // Refund remap failures carry no reason string, unlike the alias checks above.
        if (!TryRemapRefundAliases(refunds, aliasByLocal, localByAlias, out var effectiveRefunds))
        {
            return new EffectivePaymentFacts(payments, refunds, false, null, default);
        }

        var effectivePayments = payments
            .Where(payment => !removedIds.Contains(payment.PaymentStableSyncId))
            .ToImmutableArray();
        // Only when there are no refunds, every remaining payment must have a positive captured
        // amount and the captured sum must equal the snapshot's AmountPaid; e.g. 30 and 20 against
        // 50 passes. The Sum runs only after Any found no missing or non-positive value, so the
        // null-forgiving read holds.
        if (refunds.IsEmpty
            && (effectivePayments.Any(payment => payment.Captured is not > 0m)
                || effectivePayments.Sum(payment => payment.Captured!.Value) != snapshot.AmountPaid))
        {
            return new EffectivePaymentFacts(payments, refunds, false, null, default);
        }

        // Success returns the filtered payments, remapped refunds and the combined alias list.
        return new EffectivePaymentFacts(
            effectivePayments,
            effectiveRefunds,
            true,
            null,
            aliases.ToImmutableArray());
    }

    /// <summary>
    /// Rewrites each refund so that payment references given as historical identities point at the
    /// local operation id instead. Returns false on a null refund or allocation, or on conflicting
    /// references; effectiveRefunds then holds the original array.
    /// </summary>
    private static bool TryRemapRefundAliases(
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds,
        IReadOnlyDictionary<string, string> localToHistorical,
        IReadOnlyDictionary<string, string> historicalToLocal,
        out ImmutableArray<LocalCurrentOrderRefundLedgerFact> effectiveRefunds)
    {
        effectiveRefunds = refunds;
        // Default, empty or alias-free input is returned unchanged and counts as success.
        if (refunds.IsDefault || refunds.IsEmpty || historicalToLocal.Count == 0)
        {
            return true;
        }

        var builder = ImmutableArray.CreateBuilder<LocalCurrentOrderRefundLedgerFact>(refunds.Length);
        foreach (var refund in refunds)
        {
            if (refund is null)
            {
                return false;
            }

            // A refund may name its payment by source operation id, by historical identity, or
            // both; each is resolved separately.
            var sourceIdentity = refund.PaymentSourceOperationId;
            var historicalIdentity = refund.PaymentHistoricalIdentity;
            string? resolvedFromSource = null;
            var sourceResolved = sourceIdentity is not null
                && TryResolvePaymentAlias(sourceIdentity, localToHistorical, historicalToLocal, out resolvedFromSource);
            string? resolvedFromHistorical = null;
            var historicalResolved = historicalIdentity is not null
                && historicalToLocal.TryGetValue(historicalIdentity, out resolvedFromHistorical);
            // Guards against a map that yields a null local id while still reporting a match.
            if ((sourceResolved && resolvedFromSource is null)
                || (historicalResolved && resolvedFromHistorical is null))
            {
                return false;
            }

            // When both references are present, the historical identity must map to the same local
            // id the source reference resolved to; e.g. source "op-1" with identity "payment:7:42"
            // needs "payment:7:42" to map to "op-1".
            if (sourceResolved && historicalIdentity is not null
                && (!historicalToLocal.TryGetValue(historicalIdentity, out var expectedHistorical)
                    || expectedHistorical != resolvedFromSource))
            {
                return false;
            }

            // A known historical identity next to an unknown source id is a contradiction, so the
            // refund is rejected.
            if (!sourceResolved && historicalResolved && sourceIdentity is not null)
            {
                return false;
            }

            if (sourceResolved)
            {
                sourceIdentity = resolvedFromSource!;
            }

            // Once the historical identity is resolved it is cleared, and it fills the source id
            // only if none was given.
            if (historicalResolved)
            {
                sourceIdentity ??= resolvedFromHistorical!;
                historicalIdentity = null;
            }

            var allocations = refund.PaymentAllocations;
            var allocationChanged = false;
            // Allocation payment ids equal to a historical identity are replaced by the local id;
            // this works because a historical payment's stable id must equal its historical
            // identity.
            if (!allocations.IsDefault && !allocations.IsEmpty)
            {
                var allocationBuilder = ImmutableArray.CreateBuilder<LocalCurrentOrderRefundPaymentAllocationFact>(allocations.Length);
                foreach (var allocation in allocations)
                {
                    if (allocation is null)
                    {
                        return false;
                    }

                    var paymentId = allocation.PaymentStableSyncId;
                    if (historicalToLocal.TryGetValue(paymentId, out var localId))
                    {
                        paymentId = localId;
                        allocationChanged = true;
                    }

                    allocationBuilder.Add(paymentId == allocation.PaymentStableSyncId
                        ? allocation
                        : allocation with { PaymentStableSyncId = paymentId });
                }

                allocations = allocationBuilder.ToImmutable();
            }

            // Refunds with no change are added as the same instance rather than a copy.
            if (sourceIdentity != refund.PaymentSourceOperationId
                || historicalIdentity != refund.PaymentHistoricalIdentity
                || allocationChanged)
            {
                builder.Add(refund with
                {
                    PaymentSourceOperationId = sourceIdentity,
                    PaymentHistoricalIdentity = historicalIdentity,
                    PaymentAllocations = allocations
                });
            }
            else
            {
                builder.Add(refund);
            }
        }

        effectiveRefunds = builder.ToImmutable();
        return true;
    }

    /// <summary>
    /// Accepts either form of identity and yields the local operation id: a local id maps to
    /// itself, a historical identity to its local partner.
    /// </summary>
    private static bool TryResolvePaymentAlias(
        string identity,
        IReadOnlyDictionary<string, string> localToHistorical,
        IReadOnlyDictionary<string, string> historicalToLocal,
        out string? localOperationId)
    {
        localOperationId = null;
        if (localToHistorical.ContainsKey(identity))
        {
            localOperationId = identity;
            return true;
        }

        if (historicalToLocal.TryGetValue(identity, out var local))
        {
            localOperationId = local;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks one row against a local payment and, on success, yields its historical identity. The
    /// row's columns by ordinal are: 0 operation id, 1 idempotency key, 2 local receipt id, 3 local
    /// sequence, 4 order version, 5 result hash, 6 response digest, 7 response bytes, 8 stored
    /// envelope, 9 operation digest, 10 payload hash, 11 and 12 dispatch text fields, 13 dispatch
    /// number, 14 command type.
    /// </summary>
    private static bool TryReadVerifiedPaymentAlias(
        SqliteDataReader reader,
        LocalCurrentOrderKey key,
        long currentRevision,
        LocalCurrentOrderPaymentLedgerFact payment,
        out string? historicalIdentity)
    {
        historicalIdentity = null;
        var responseBytes = (byte[])reader.GetValue(7);
        var storedEnvelopeBytes = (byte[])reader.GetValue(8);
        // Starts empty rather than null so the finally block can zero it even when the blob is
        // never unpacked.
        var operationBytes = Array.Empty<byte>();
        byte[]? storedResultBytes = null;
        try
        {
            var operationId = reader.GetString(0);
            var version = reader.GetInt64(4);
            // The version must lie strictly between 0 and the current revision; e.g. with revision
            // 5 only versions 1 to 4 pass.
            if (version <= 0
                || version >= currentRevision
                || payment.PaymentStableSyncId != operationId
                || payment.SourceOperationId != operationId
                || payment.IdempotencyKey != reader.GetString(1)
                || payment.ResultSha256 != reader.GetString(5)
                || !IsSha256(payment.ResultSha256)
                || payment.Status != "Accepted"
                || payment.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured
                || !MatchesPaymentDigest(responseBytes, reader.GetString(6))
                || !HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                    storedEnvelopeBytes,
                    out operationBytes,
                    out storedResultBytes)
                || storedResultBytes is null
                || storedResultBytes.Length <= 0
                || !MatchesPaymentDigest(operationBytes, reader.GetString(9))
                || !IsExactAliasSource(
                    operationBytes,
                    payment,
                    key.OrderStableSyncId,
                    version,
                    reader.GetString(14),
                    reader.GetString(10)))
            {
                return false;
            }

            // The response is parsed only after its bytes matched the stored digest, and every
            // echoed field must agree with the row and the payment.
            var response = HybridEdgeLocalCurrentPaymentIngestResponseV1.Parse(responseBytes);
            if (response.OperationId != operationId
                || response.IdempotencyKey != payment.IdempotencyKey
                || response.LocalReceiptId != reader.GetString(2)
                || response.LocalSequence != reader.GetInt64(3)
                || response.ExpectedOrderRevision != version
                || response.ResultSha256 != payment.ResultSha256
                || !HybridEdgeLocalCurrentPaymentCloudSenderV1.HasVerifiedCloudAppliedOrReplayedEvidence(
                    new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
                        operationId,
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetInt64(3),
                        key.BusinessId,
                        key.NodeId,
                        reader.GetString(11),
                        reader.GetString(12),
                        reader.GetInt32(13),
                        key.OrderStableSyncId,
                        version,
                        reader.GetString(5),
                        operationBytes,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        storedResultBytes),
                    response)
                || !TryReadCanonicalPaymentId(response, payment, out var paymentId))
            {
                return false;
            }

            // Invariant culture keeps the number text fixed; business "b1" and payment 42 give
            // "payment:b1:42".
            historicalIdentity = string.Create(
                CultureInfo.InvariantCulture,
                $"payment:{key.BusinessId}:{paymentId}");
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or FormatException or ArgumentException or OverflowException)
        {
            return false;
        }
        finally
        {
            // All buffers read for this row are wiped on every exit path, including the arrays
            // returned by the reader.
            CryptographicOperations.ZeroMemory(responseBytes);
            CryptographicOperations.ZeroMemory(storedEnvelopeBytes);
            CryptographicOperations.ZeroMemory(operationBytes);
            if (storedResultBytes is not null)
            {
                CryptographicOperations.ZeroMemory(storedResultBytes);
            }
        }
    }

    /// <summary>
    /// Extracts the cloud payment id and proves the receipt's canonical "response", its
    /// "replayState" and the response result all agree on it and on the payment's type, currency,
    /// amounts and time.
    /// </summary>
    private static bool TryReadCanonicalPaymentId(
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response,
        LocalCurrentOrderPaymentLedgerFact payment,
        out int paymentId)
    {
        paymentId = 0;
        // The id must be a positive 32-bit integer; zero, negatives or non-integers fail.
        if (response.CloudReceipt is not { } receipt
            || response.Result is not { } responseResult
            || !receipt.CanonicalResult.TryGetProperty("response", out var canonicalResponse)
            || !receipt.CanonicalResult.TryGetProperty("replayState", out var canonicalReplay)
            || !canonicalResponse.TryGetProperty("paymentId", out var canonicalId)
            || !canonicalId.TryGetInt32(out paymentId)
            || paymentId <= 0
            || !MatchesPaymentNumber(canonicalReplay, "paymentId", paymentId)
            || !MatchesPaymentNumber(responseResult, "paymentId", paymentId)
            || !MatchesPaymentSourceText(canonicalResponse, "paymentTypeSyncId", payment.PaymentTypeStableSyncId)
            || !MatchesPaymentSourceText(canonicalReplay, "paymentTypeStableSyncId", payment.PaymentTypeStableSyncId)
            || !MatchesPaymentSourceText(canonicalResponse, "currencyCode", payment.CurrencyCode)
            || !MatchesPaymentSourceText(canonicalReplay, "currencyCode", payment.CurrencyCode)
            || !MatchesPaymentNumber(canonicalResponse, "amount", payment.Amount)
            || !MatchesPaymentNumber(canonicalReplay, "paymentAmount", payment.Amount)
            || !MatchesResultOrCourierReceiptNumber(
                response,
                responseResult,
                canonicalReplay,
                "capturedAmount",
                "capturedAmount",
                payment.Captured)
            || !MatchesResultOrCourierReceiptNumber(
                response,
                responseResult,
                canonicalReplay,
                "tenderedAmount",
                "paymentAmount",
                payment.Tendered)
            || !canonicalReplay.TryGetProperty("paymentIsReversed", out var reversed)
            || reversed.ValueKind != JsonValueKind.False
            || !canonicalReplay.TryGetProperty("reversalId", out var reversal)
            || reversal.ValueKind != JsonValueKind.Null
            || !canonicalReplay.TryGetProperty("paymentOccurredAtUtc", out var occurred)
            || !occurred.TryGetDateTimeOffset(out var canonicalOccurred)
            || canonicalOccurred != payment.OccurredAtUtc)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Parses the stored operation JSON and checks it describes exactly this payment command for
    /// this order and version; JsonException from bad input reaches the caller's catch.
    /// </summary>
    private static bool IsExactAliasSource(
        byte[] operationBytes,
        LocalCurrentOrderPaymentLedgerFact payment,
        string orderStableSyncId,
        long expectedVersion,
        string commandType,
        string payloadSha256)
    {
        using var document = JsonDocument.Parse(operationBytes);
        var root = document.RootElement;
        if (!MatchesPaymentSourceText(root, "operationId", payment.SourceOperationId)
            || !MatchesPaymentSourceText(root, "entityId", payment.SourceOperationId)
            || !MatchesPaymentSourceText(root, "entityType", "payment")
            || !MatchesPaymentSourceText(root, "operationType", commandType)
            || !MatchesPaymentSourceText(root, "idempotencyKey", payment.IdempotencyKey)
            || !MatchesPaymentSourceText(
                root,
                "baseVersion",
                expectedVersion.ToString(CultureInfo.InvariantCulture))
            || !root.TryGetProperty("branchId", out var branch)
            || branch.ValueKind != JsonValueKind.Null
            || !root.TryGetProperty("payload", out var payload)
            || !MatchesPaymentSourceText(payload, "orderSyncId", orderStableSyncId)
            || !MatchesPaymentNumber(payload, "expectedOrderVersion", expectedVersion))
        {
            return false;
        }

        // The digest covers the payload element's raw JSON text as written, so any reformatting of
        // the stored operation would change it.
        var payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload.GetRawText());
        try
        {
            return MatchesPaymentDigest(payloadBytes, payloadSha256);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// True when a historical fact is the same payment as a local one, in status, values and item
    /// allocations.
    /// </summary>
    internal static bool IsExactHistoricalPaymentAlias(
        LocalCurrentOrderPaymentLedgerFact local,
        LocalCurrentOrderPaymentLedgerFact historical,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds)
    {
        // Because && binds tighter than ||, a Completed row matches directly; a Refunded row
        // matches only if the refunds tied to it sum to the local captured amount. Local-operation
        // refunds with allocations count their allocations to the local id, and others count their
        // full amount if they name this historical identity. E.g. captured 50 with one completed
        // historical refund of 50 naming the identity matches.
        var identityMatch = historical.Status == "Completed"
            || historical.Status == "Refunded"
            && !refunds.IsDefault
            && refunds
                .Where(refund =>
                    (refund.Status == "Completed"
                        || refund.Status == "Accepted"
                        && refund.SourceKind == "local-operation"
                        && refund.RefundKind == LocalCurrentOrderRefundKind.Payment)
                    && refund.CurrencyCode == historical.CurrencyCode)
                .Sum(refund =>
                    refund.SourceKind == "local-operation" && !refund.PaymentAllocations.IsDefault
                        ? refund.PaymentAllocations
                            .Where(allocation => allocation.PaymentStableSyncId == local.PaymentStableSyncId)
                            .Sum(allocation => allocation.AllocatedAmount)
                        : refund.PaymentHistoricalIdentity == historical.HistoricalIdentity
                            ? refund.Amount
                            : 0m) == local.Captured;
        // The historical row must carry no local markers (no source id, idempotency key or result
        // hash). The local row must have item allocations that sum to its positive captured
        // amount.
        var valueMatch = historical.PaymentStableSyncId == historical.HistoricalIdentity
            && historical.SourceOperationId is null
            && identityMatch
            && historical.PaymentTypeStableSyncId == local.PaymentTypeStableSyncId
            && historical.Amount == local.Amount
            && historical.Tendered == local.Tendered
            && (historical.Captured is null || historical.Captured == local.Captured)
            && historical.CurrencyCode == local.CurrencyCode
            && historical.TenderCategory == local.TenderCategory
            && historical.CollectionMode == local.CollectionMode
            && historical.IdempotencyKey is null
            && historical.ResultSha256 is null
            && historical.Lifecycle is LocalCurrentOrderPaymentLifecycle.Unknown
                or LocalCurrentOrderPaymentLifecycle.Captured
            && !local.ItemAllocations.IsDefaultOrEmpty
            && local.Captured is > 0m
            && local.ItemAllocations.Sum(allocation => allocation.AllocatedAmount) == local.Captured;
        if (!valueMatch)
        {
            return false;
        }

        // A historical row without item allocations is accepted on the value checks alone.
        if (historical.ItemAllocations.IsDefaultOrEmpty)
        {
            return true;
        }

        if (historical.ItemAllocations.Sum(allocation => allocation.AllocatedAmount) != local.Captured)
        {
            return false;
        }

        // Negative quantities on either side reject the match before the quantities are compared.
        if (local.ItemAllocations.Concat(historical.ItemAllocations)
            .Any(allocation => allocation.AllocatedQuantity is < 0m))
        {
            return false;
        }

        // Quantities are compared per order item, ignoring lines with zero or no quantity; e.g.
        // local item A 1+1 equals historical item A 2.
        var localQuantities = SelectedQuantities(local.ItemAllocations);
        var historicalQuantities = SelectedQuantities(historical.ItemAllocations);
        return localQuantities.Count == historicalQuantities.Count
            && historicalQuantities.All(pair => localQuantities.TryGetValue(pair.Key, out var quantity)
                && quantity == pair.Value);
    }

    /// <summary>
    /// Sums the positive quantities per order item id with ordinal keys; an item with only
    /// zero-quantity lines gets no entry.
    /// </summary>
    private static Dictionary<string, decimal> SelectedQuantities(
        ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> allocations) =>
        allocations
            .Where(allocation => allocation.AllocatedQuantity is > 0m)
            .GroupBy(allocation => allocation.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(allocation => allocation.AllocatedQuantity!.Value),
                StringComparer.Ordinal);
}
