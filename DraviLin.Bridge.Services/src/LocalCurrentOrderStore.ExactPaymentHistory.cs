/*
 * Builds an exact, ordered payment and refund history for one local current order from stored
 * ledger facts. Whenever a fact is unknown, inconsistent or unproven, it returns null instead of a
 * partial view. The public read methods open a connection and a deferred SQLite transaction, then
 * call the core reader. For each payment ledger entry in time order, the core reader finds a
 * receipt proof for local operations, resolves a canonical id and a payment method name, and
 * builds a JSON row. Refund rows are then cloned from those payment rows.
 * ResolveExactPaymentReturns sums the refunds allocated to one payment, and that total drives each
 * row's status, refunded amount and remaining capacity.
 */
using System.Data;
using System.Text.Json.Nodes;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
{
    /// <summary>
    /// If the result carries the property, only the result is compared, even when it does not
    /// match. The receipt state is consulted only when the result lacks the property and the reason
    /// code is exactly the courier-collected code.
    /// </summary>
    private static bool MatchesResultOrCourierReceiptNumber(
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response,
        JsonElement result,
        JsonElement receiptState,
        string resultName,
        string receiptName,
        decimal? expected)
    {
        if (result.TryGetProperty(resultName, out _))
        {
            return MatchesPaymentNumber(result, resultName, expected);
        }
        return string.Equals(
                response.ReasonCode, "local_current_payment_courier_collected", StringComparison.Ordinal) &&
            MatchesPaymentNumber(receiptState, receiptName, expected);
    }

    /// <summary>
    /// Matches only a JSON number that parses as a decimal equal to the expected value, so a string
    /// "10" fails while 10.0 equals 10. A null expected value never matches.
    /// </summary>
    private static bool MatchesPaymentNumber(JsonElement owner, string name, decimal? expected)
        => expected.HasValue &&
            owner.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetDecimal(out var number) &&
            number == expected.Value;

    /// <summary>
    /// Hashes the bytes with SHA-256 and compares the digest with the expected text through the
    /// fixed-time comparison helper.
    /// </summary>
    private static bool MatchesPaymentDigest(byte[] bytes, string expected)
        => HybridEdgeLocalCurrentPaymentCanonicalOperationV1.FixedTimeEqualsSha256(
            HybridEdgeLocalCurrentPaymentCanonicalOperationV1.ComputeSha256(bytes), expected);

    /// <summary>
    /// The plain read leaves held payments out (includeHeld false), while the screen variant below
    /// passes true.
    /// </summary>
    public Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
        => ReadExactPaymentHistoryAsync(businessId, nodeId, orderStableSyncId, false, cancellationToken);

    public Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryForScreenAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
        => ReadExactPaymentHistoryAsync(businessId, nodeId, orderStableSyncId, true, cancellationToken);

    private async Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        bool includeHeld,
        CancellationToken cancellationToken)
    {
        // The whole read runs in one transaction so every fact, receipt and policy lookup shares a
        // single connection and snapshot. Refunds are not limited to local operations here.
        var key = CreateKey(businessId, nodeId, orderStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(true);
        var result = await ReadExactPaymentHistoryCoreAsync(
                connection, transaction, key, false, cancellationToken, includeHeld);
        // Commits only after the core read has finished, ending the transaction before the result
        // is returned.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        bool localRefundsOnly,
        CancellationToken cancellationToken,
        bool includeHeld = false)
    {
        var businessId = key.BusinessId;
        var nodeId = key.NodeId;
        var orderStableSyncId = key.OrderStableSyncId;
        var facts = await ReadPaymentHistoryFactsAsync(
                connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // Unavailable facts and a pending migration both yield null, so callers cannot tell these
        // cases apart from other failures.
        if (!facts.IsAvailable || facts.MigrationPending)
        {
            return null;
        }

        var current = facts.Current;
        // An empty payment ledger is accepted only when the order's paid amount is exactly zero.
        // For example, AmountPaid 25 with no ledger entries gives null.
        if (current is null ||
            facts.PaymentLedgerState != LocalCurrentOrderFactState.Known ||
            (facts.PaymentLedger.IsEmpty && current.AmountPaid != 0m))
        {
            return null;
        }

        // A default, uninitialised alias array counts as unknown and returns null, while an empty
        // one passes.
        var aliases = facts.VerifiedPaymentAliases;
        if (aliases.IsDefault)
        {
            return null;
        }

        var display = await ReadDisplayIdentityAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // The order number shown in the display identity wins; otherwise it is read through the
        // order number service inside the same transaction.
        var orderNumber = display?.OrderNumber ??
            await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                    connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
        var rows = new JsonArray();
        // Ties on occurrence time are broken by ordinal entry id, so equal timestamps still give a
        // stable row order.
        foreach (var payment in facts.PaymentLedger.OrderBy(p => p.OccurredAtUtc)
            .ThenBy(p => p.EntryId, StringComparer.Ordinal))
        {
            LocalCurrentPaymentHistoryRow? proof = null;
            // A local-operation payment needs proof: a payment receipt first, then a gift-card
            // receipt when aggregate overlays are configured. If neither is found, the whole
            // history is null.
            if (payment.SourceKind == "local-operation")
            {
                proof = await ReadPaymentHistoryReceiptAsync(
                        connection, transaction, key, current, payment, cancellationToken,
                        includeHeld)
                    .ConfigureAwait(false);
                if (proof is null && _aggregateOverlays is not null)
                {
                    proof = await ReadGiftCardReceiptAsync(
                            _aggregateOverlays, connection, transaction, facts, payment,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                if (proof is null)
                {
                    return null;
                }
            }

            // A proven payment takes its identity from the verified alias with the same source
            // operation id; SingleOrDefault throws if two aliases share it. An unproven payment
            // uses its own historical identity.
            var canonicalIdentity = proof is null
                ? payment.HistoricalIdentity
                : aliases.SingleOrDefault(a => a.SourceOperationId == payment.SourceOperationId)
                    .HistoricalOperationId;
            // An unproven payment must carry a parsable historical id, otherwise the whole history
            // is null.
            var canonicalId = ParseExactHistoricalPaymentId(canonicalIdentity, businessId);
            if (proof is null && !canonicalId.HasValue)
            {
                return null;
            }

            // The method name comes from the payment type policy only when that policy is
            // available; a missing or blank name falls back to "Ödeme" below.
            var paymentMethod = payment.PaymentTypeStableSyncId is null
                ? null
                : (await ReadPaymentPolicyCoreAsync(
                        connection, transaction, businessId, nodeId, payment.PaymentTypeStableSyncId,
                        null, cancellationToken)
                    .ConfigureAwait(false)) is { IsAvailable: true } policy
                    ? policy.Current?.PaymentTypePolicy.PaymentTypeName
                    : null;
            // A proof in the held transport state marks the row as held, which makes it Pending
            // and skips refund figures.
            var row = CreateExactPaymentHistoryRow(
                facts, payment, proof, canonicalId,
                string.IsNullOrWhiteSpace(paymentMethod) ? "Ödeme" : paymentMethod,
                proof?.TransportState == HeldTransportState);
            if (row is null)
            {
                return null;
            }
            // Replaces the 0 placeholder that the row builder writes with the display's canonical
            // order id, or leaves 0 if there is none.
            row["orderId"] = display?.CanonicalOrderId ?? 0;
            row["orderNumber"] = orderNumber;
            rows.Add(row);
            proof = null;
        }
        // Refund rows are derived from the finished payment rows. If refund facts do not line up,
        // refunds is null while the payment history is still returned.
        var refunds = CreateExactRefundHistoryRows(
            facts, rows, localRefundsOnly);
        return new LocalCurrentExactPaymentHistory(
            businessId, nodeId, orderStableSyncId, current.Revision, rows, refunds);
    }

    /// <summary>
    /// Emits one refund row per refund and payment pair by cloning that payment's row. The payment
    /// rows must match the ledger one to one, since the count of rows must equal the ledger length.
    /// </summary>
    internal static JsonArray? CreateExactRefundHistoryRows(
        LocalCurrentOrderReadResult facts,
        JsonArray payments,
        bool localRefundsOnly = false)
    {
        if (facts.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            facts.RefundLedger.IsDefault ||
            facts.RefundPaymentAllocations.IsDefault ||
            facts.PaymentLedger.IsDefault ||
            payments.Count != facts.PaymentLedger.Length)
        {
            return null;
        }
        var rows = new JsonArray();
        var allocatedIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var refund in facts.RefundLedger)
        {
            if (localRefundsOnly && refund.SourceKind != "local-operation")
            {
                continue;
            }
            // Reversals get no row of their own; ResolveExactPaymentReturns reflects them through
            // the reversed flag on the payment row.
            if (refund.RefundKind == LocalCurrentOrderRefundKind.Reversal)
            {
                continue;
            }
            // Any other refund kind, a non-local source, or a non-positive amount makes the whole
            // refund list null. When localRefundsOnly is set, non-local refunds were already
            // skipped above.
            if (refund.RefundKind is not (LocalCurrentOrderRefundKind.Order or LocalCurrentOrderRefundKind.Item) ||
                refund.SourceKind != "local-operation" || refund.Amount <= 0m)
            {
                return null;
            }
            var allocations = facts.RefundPaymentAllocations
                .Where(a => a.RefundStableSyncId == refund.RefundStableSyncId).ToArray();
            // Allocations must exist, sum exactly to the refund amount, each be positive and each
            // name a payment in the ledger. For example, a refund of 30 split 20 and 10 passes,
            // while 20 and 5 fails.
            if (allocations.Length == 0 || allocations.Sum(a => a.AllocatedAmount) != refund.Amount ||
                allocations.Any(a => a.AllocatedAmount <= 0m ||
                    !facts.PaymentLedger.Any(p => p.PaymentStableSyncId == a.PaymentStableSyncId)))
            {
                return null;
            }
            // Grouping by payment turns several allocations of one refund to the same payment into
            // one row carrying their sum.
            foreach (var allocation in allocations.GroupBy(a => a.PaymentStableSyncId, StringComparer.Ordinal))
            {
                var payment = facts.PaymentLedger.Single(
                    p => p.PaymentStableSyncId == allocation.Key);
                // The row identity is derived from the refund's source operation id for order
                // refunds or its idempotency key for item refunds, together with the payment's
                // source operation id. A duplicate identity across refunds, a currency mismatch,
                // or unresolvable returns makes the whole list null.
                if (payment.SourceOperationId is null ||
                    payment.CurrencyCode != refund.CurrencyCode ||
                    ResolveExactPaymentReturns(facts, payment) is null ||
                    !OrderRefundPaymentAllocationIdentityV1.TryDerive(
                        refund.RefundKind == LocalCurrentOrderRefundKind.Order
                            ? refund.SourceOperationId
                            : refund.IdempotencyKey,
                        payment.SourceOperationId, out var identity) ||
                    !allocatedIdentities.Add(identity))
                {
                    return null;
                }
                // Finds the payment row by source operation id; SingleOrDefault throws if two rows
                // share it.
                var original = payments.OfType<JsonObject>()
                    .SingleOrDefault(p => p["sourceOperationId"]?.GetValue<string>() ==
                        payment.SourceOperationId);
                if (original is null) return null;
                // The deep clone keeps payment type, method, currency and order fields, and the
                // lines below reset the payment-specific ones.
                var row = (JsonObject)original.DeepClone();
                row["id"] = 0;
                row["syncId"] = identity;
                row["sourceOperationId"] = identity;
                row["paymentSourceStableIdentity"] = identity;
                // Refund amounts are negative. For example, allocations of 20 and 10 to one
                // payment give -30.
                row["amount"] = -allocation.Sum(a => a.AllocatedAmount);
                row["status"] = "Refunded";
                row["createdAt"] = refund.OccurredAtUtc.ToString("O");
                row["paymentDate"] = refund.OccurredAtUtc.ToString("O");
                row["isReversed"] = false;
                row["originalPaymentId"] = null;
                row["originalPaymentReceiptId"] = null;
                row["originalPaymentResultSha256"] = null;
                row["expectedPaymentRevision"] = null;
                row["capturedAmount"] = 0m;
                row["refundedAmount"] = 0m;
                row["remainingReturnCapacity"] = 0m;
                row.Remove("customerFinancialMutation");
                row["paymentItems"] = new JsonArray();
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Accepts only "payment:{businessId}:{digits}" with a positive id. For business 7,
    /// "payment:7:42" gives 42, while "payment:7:0", "payment:7:-3" and " 42" give null because
    /// NumberStyles.None allows no sign or whitespace.
    /// </summary>
    private static int? ParseExactHistoricalPaymentId(
        string? identity,
        int businessId)
    {
        var prefix = "payment:" + businessId
            .ToString(CultureInfo.InvariantCulture) + ":";
        return identity?.StartsWith(prefix, StringComparison.Ordinal) == true &&
            int.TryParse(identity.AsSpan(prefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var id) && id > 0
                ? id
                : null;
    }

    /// <summary>
    /// Returns null when the payment's currency differs from the order's, its amount is not
    /// positive, tendered is below captured, or it has neither proof nor canonical id.
    /// </summary>
    internal static JsonObject? CreateExactPaymentHistoryRow(
        LocalCurrentOrderReadResult facts,
        LocalCurrentOrderPaymentLedgerFact payment,
        LocalCurrentPaymentHistoryRow? proof,
        int? canonicalId,
        string paymentMethod,
        bool held = false)
    {
        var current = facts.Current;
        if (current is null || payment.CurrencyCode != current.CurrencyCode ||
            payment.Amount <= 0m || payment.Tendered < payment.Captured ||
            (proof is null && !canonicalId.HasValue))
        {
            return null;
        }
        // Held payments skip return resolution, so captured, refunded, remaining capacity and
        // expected revision all stay null.
        var returns = held ? null : ResolveExactPaymentReturns(facts, payment);
        // Captured is reported only when returns resolve, keeping it consistent with the refund
        // figures.
        var captured = returns is null ? (decimal?)null : payment.Captured;
        // A payment is reversed either by its own lifecycle or by any reversal refund that touched
        // it.
        var reversed = payment.Lifecycle == LocalCurrentOrderPaymentLifecycle.Reversed ||
            returns?.Reversed == true;
        // Sync identity fields come only from the proof; unproven rows carry null there and rely
        // on the numeric id.
        var sourceIdentity = proof?.Payment.SourceOperationId;
        // Status precedence is held, then reversed, then fully refunded, partially refunded,
        // completed, and finally the raw status. With 50 captured and 20 returned over two
        // refunds, the row is PartiallyRefunded with remaining capacity 30 and expected revision
        // 3. The amount is the tendered value, and unknown tender categories map to null.
        var row = new JsonObject
        {
            ["id"] = canonicalId ?? 0,
            ["syncId"] = sourceIdentity,
            ["sourceOperationId"] = sourceIdentity,
            ["paymentSourceStableIdentity"] = sourceIdentity,
            ["orderId"] = 0,
            ["orderSyncId"] = current.OrderStableSyncId,
            ["orderVersion"] = current.Revision,
            ["businessId"] = facts.Key.BusinessId,
            ["paymentTypeId"] = null,
            ["paymentTypeSyncId"] = payment.PaymentTypeStableSyncId,
            ["paymentTypeCategory"] = payment.TenderCategory switch
            {
                "Cash" => 1,
                "Card" => 2,
                "Digital" => 3,
                "BankTransfer" => 4,
                "Check" => 5,
                "Credit" => 6,
                "Other" => 7,
                "CreditCard" => 8,
                "DebitCard" => 9,
                "DigitalWallet" => 10,
                "Voucher" => 11,
                "CustomerAccount" => 12,
                _ => (int?)null
            },
            ["collectionMode"] = payment.CollectionMode == "ManualExternalRecord" ? 2 : null,
            ["affectsCashDrawer"] = proof?.AffectsCashDrawer,
            ["paymentMethod"] = paymentMethod,
            ["amount"] = payment.Tendered,
            ["currency"] = payment.CurrencyCode,
            ["status"] = held
                ? "Pending"
                : reversed
                    ? "Reversed"
                    : returns is { Amount: > 0m } && returns.Amount == captured
                        ? "Refunded"
                        : returns is { Amount: > 0m }
                            ? "PartiallyRefunded"
                            : payment.Lifecycle is LocalCurrentOrderPaymentLifecycle.Recorded or LocalCurrentOrderPaymentLifecycle.Completed
                                ? "Completed"
                                : payment.Status,
            ["createdAt"] = payment.OccurredAtUtc.ToString("O"),
            ["paymentDate"] = payment.OccurredAtUtc.ToString("O"),
            ["isReversed"] = reversed,
            ["originalPaymentReceiptId"] = proof?.ReceiptId,
            ["originalPaymentResultSha256"] = proof?.ResultSha256,
            ["expectedPaymentRevision"] = proof is null || returns is null
                ? null
                : 1 + returns.Count,
            ["capturedAmount"] = captured,
            ["refundedAmount"] = returns?.Amount,
            ["remainingReturnCapacity"] = captured is null || returns is null
                ? null
                : reversed ? 0m : captured.Value - returns.Amount,
            ["paymentItems"] = new JsonArray()
        };
        return row;
    }

    /// <summary>
    /// Sums each refund's share allocated to this payment and counts the refunds that contribute.
    /// It returns null on any inconsistency or when the total exceeds the captured amount.
    /// </summary>
    internal static ExactPaymentReturns? ResolveExactPaymentReturns(
        LocalCurrentOrderReadResult facts,
        LocalCurrentOrderPaymentLedgerFact payment)
    {
        // A null or zero captured amount gives null, since there is nothing refundable to measure
        // against.
        if (facts.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            payment.Captured is not > 0m ||
            facts.RefundLedger.IsDefault || facts.RefundPaymentAllocations.IsDefault)
        {
            return null;
        }
        var amount = 0m;
        var count = 0;
        var reversed = false;
        foreach (var refund in facts.RefundLedger)
        {
            var allocations = facts.RefundPaymentAllocations
                .Where(a => a.RefundStableSyncId == refund.RefundStableSyncId).ToArray();
            decimal selected;
            if (allocations.Length > 0)
            {
                // Here a zero allocation is allowed, unlike in refund rows, but the allocations
                // must still sum to the refund and name known payments.
                if (allocations.Sum(a => a.AllocatedAmount) != refund.Amount ||
                    allocations.Any(a => a.AllocatedAmount < 0m ||
                        !facts.PaymentLedger.Any(p => p.PaymentStableSyncId == a.PaymentStableSyncId)))
                {
                    return null;
                }
                selected = allocations.Where(
                        a => a.PaymentStableSyncId == payment.PaymentStableSyncId)
                    .Sum(a => a.AllocatedAmount);
            }
            else
            {
                // A refund without allocation rows counts only when it names exactly
                // one payment by source operation or historical identity.
                var matching = facts.PaymentLedger.Where(
                        p => (refund.PaymentSourceOperationId is not null &&
                              p.SourceOperationId == refund.PaymentSourceOperationId) ||
                             (refund.PaymentHistoricalIdentity is not null &&
                              p.HistoricalIdentity == refund.PaymentHistoricalIdentity))
                    .ToArray();
                if (matching.Length != 1) return null;
                // An unallocated refund counts its full amount only for the one payment it names.
                selected = matching[0].PaymentStableSyncId == payment.PaymentStableSyncId
                    ? refund.Amount
                    : 0m;
            }
            // Refunds with no share in this payment are skipped before the currency and kind
            // checks, so unrelated refunds cannot fail this payment.
            if (selected == 0m) continue;
            if (selected < 0m || refund.CurrencyCode != payment.CurrencyCode ||
                refund.RefundKind == LocalCurrentOrderRefundKind.Unknown)
            {
                return null;
            }
            amount += selected;
            count++;
            reversed |= refund.RefundKind == LocalCurrentOrderRefundKind.Reversal;
        }
        // Over-refunding gives null. For example, 40 captured against refunds of 25 and 20 totals
        // 45, which exceeds 40.
        return amount > payment.Captured.Value
            ? null
            : new ExactPaymentReturns(amount, count, reversed);
    }

}
