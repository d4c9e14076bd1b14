/*
 * Checks an order customer-account transfer reversal command against its three signed bundle pins
 * and against local SQLite state, then returns two SHA-256 hex digests as kernel evidence. The
 * main evaluator validates the descriptor and payload, folds local customer changes onto the
 * signed customer snapshot, works out whether another open order holds the same table, and asks
 * the reversal kernel for a first decision. The declared customer mutation must match both the
 * folded pre-state and the kernel result. Byte buffers used for parsing and hashing are zeroed
 * after use. A separate static helper clears the charge state once a reversal is applied.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Web defaults give camelCase property names, so anonymous-type member names directly shape
    /// the canonical JSON and its hashes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Any mismatch throws InvalidDataException. The descriptor must be the exact registry
    /// instance, since reference equality is used. There must be no branch and an expected version
    /// above zero, which also rejects null. Pin bundle types must appear in the given order; the
    /// same types in a different order fail.
    /// </summary>
    private static void RequireDescriptor(HybridEdgeTypedPosCommandV2 typed, string commandType, int contractVersion, string engineVersion, string aggregateType, int pinCount, params IReadOnlyList<string> pinTypes)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(commandType, contractVersion, engineVersion);
        if (!ReferenceEquals(typed.Descriptor, descriptor) || typed.BranchId is not null || typed.BundlePins.Length != pinCount ||
            !string.Equals(typed.CommandType, commandType, StringComparison.Ordinal) ||
            !string.Equals(typed.AggregateType, aggregateType, StringComparison.Ordinal) ||
            typed.ExpectedAggregateVersion is not > 0 ||
            !typed.BundlePins.Select(static pin => pin.BundleType).SequenceEqual(pinTypes, StringComparer.Ordinal))
            throw new InvalidDataException("The customer operational command descriptor is invalid.");
    }

    /// <summary>
    /// Initialising canonical to an empty array lets the finally block zero it safely when
    /// canonicalisation throws before assignment. Both the raw and the canonical buffers are wiped
    /// on success and on failure.
    /// </summary>
    private static string HashCanonical(object value)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(raw);
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Zeroes the caller's array after hashing, so the caller must not read the payload again
    /// afterwards.
    /// </summary>
    private static string Sha(byte[] payload)
    {
        try { return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.ComputeSha256Hex(payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// A null or non-64-character input makes this false before any comparison runs. The comparison
    /// is ordinal over ASCII bytes, so upper- and lowercase hex forms of the same digest do not
    /// match.
    /// </summary>
    private static bool FixedSha(string? left, string? right) =>
        left?.Length == 64 && right?.Length == 64 &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));

    /// <summary>
    /// Only lowercase hex is accepted; a 64-character uppercase digest returns false.
    /// </summary>
    private static bool IsLowerSha256(string? value) =>
        value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// `is not &gt; 0` is true for null as well as for zero or negative revisions, so the later
    /// `!.Value` never sees null.
    /// </summary>
    private static CustomerState ToCustomerState(DraviLin.Edge.Contracts.Bundles.PosCustomerContactV1 contact) =>
        contact.HybridEdgeRevision is not > 0
            ? throw new InvalidDataException("The customer contact revision is invalid.")
            : new CustomerState(
                contact.CustomerStableSyncId,
                contact.HybridEdgeRevision!.Value,
                contact.Name,
                contact.Phone,
                contact.Email,
                contact.Address,
                contact.Notes,
                contact.IsActive);

    /// <summary>
    /// Returns true for parse and validation failures, including the InvalidDataException thrown
    /// throughout this evaluator. Other types, such as SqliteException or
    /// OperationCanceledException, return false.
    /// </summary>
    private static bool IsFailClosed(Exception exception) =>
        exception is ArgumentException or InvalidDataException or InvalidOperationException or
            JsonException or NotSupportedException or OverflowException
            or DraviLin.PosKernel.EdgeAdapter.PosBootstrapKernelSnapshotMappingException;

    private async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateOrderCustomerAccountTransferReversalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        OrderCustomerCurrentStateV2 current,
        CancellationToken cancellationToken)
    {
        // Pin order matters: index 0 is bootstrap, 1 is floor and 2 is customer read, which
        // matches the indices passed to RequireGeneration below.
        RequireDescriptor(
            typed,
            "order.customer-account-transfer-reversed",
            1,
            "pos-order-customer-account-transfer-reversal-kernel-v1",
            "order",
            3,
            new[] { "pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1" });
        // Parsing also requires the payload's order id and version to equal the typed aggregate id
        // and expected version.
        var command = ParseOrderCustomerAccountTransferReversalCommand(typed);
        var boot = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        var floor = RequireGeneration(typed, generations, "pos-floor-v3", 1);
        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 2);
        VerifyBootstrap(typed, boot);

        var order = current.OrderState.Order;
        // A missing CustomerFinancialMutation is rejected here, so `mutation` is non-null for the
        // rest of the method.
        if (order.Version != command.ExpectedOrderVersion ||
            !string.Equals(order.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) ||
            command.CustomerFinancialMutation is not { } mutation)
            throw new InvalidDataException("The customer-account transfer reversal does not match signed/local order state.");
        var payload = ParseCustomerPayload(typed, customers);
        // Builds the customer balance state from the signed customer-read pin, keyed to the
        // revision the mutation expects.
        var signedCustomer = CreateCustomerBalanceSnapshot(
            typed,
            customers,
            payload,
            command.CustomerStableSyncId,
            mutation.ExpectedCustomerRevision);
        // Reads inside the caller's transaction, so the prefix is consistent with every other read
        // made by this evaluation.
        var priorPrefix = await _overlayStore.ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
            connection,
            transaction,
            typed.BusinessId,
            typed.NodeId,
            command.CustomerStableSyncId,
            mutation.ExpectedCustomerRevision,
            signedCustomer.CustomerRevision,
            cancellationToken).ConfigureAwait(false);
        // Combines the signed snapshot with the local prefix to get the pre-state the mutation
        // must match exactly.
        var customer = FoldCustomerBalance(signedCustomer, priorPrefix, typed.OperationId);
        mutation.Validate();
        // Every pre-state field must match, and the customer's account ledger must be part of the
        // snapshot. For example, an expected balance of 50 against a folded balance of 45 is
        // refused.
        if (!string.Equals(mutation.SourceOperationId, typed.OperationId, StringComparison.Ordinal) ||
            mutation.CustomerId != customer.CustomerId ||
            mutation.ExpectedCustomerRevision != customer.CustomerRevision ||
            mutation.ExpectedBalance != customer.CurrentBalance ||
            mutation.ExpectedIsOpenAccount != customer.IsOpenAccount ||
            !customer.AccountLedgerIncluded)
            throw new InvalidDataException("The customer financial mutation does not match the exact customer pre-state.");

        // Transfer markers for this order on this node serve only as the fallback when the current
        // state does not record whether a charge is active.
        var transferredHere = await HybridEdgeCustomerAccountTransferMarkerV1.ReadTransferredOrderIdsAsync(
            connection,
            transaction,
            typed.BusinessId,
            typed.NodeId,
            new[] { order.OrderStableSyncId },
            cancellationToken).ConfigureAwait(false);
        var tableStableSyncId = order.TableStableSyncId;
        // The `&&` chain skips the table query unless the order is DineIn and has a table.
        var tableHeldByAnotherOpenOrder =
            tableStableSyncId is not null
            && string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
            && await IsTableHeldByAnotherOpenOrderAsync(
                connection,
                transaction,
                typed,
                floor,
                order.OrderStableSyncId,
                tableStableSyncId,
                cancellationToken).ConfigureAwait(false);
        var request = new DraviLin.PosKernel.Customers.PosOrderCustomerAccountTransferReversalCommand(
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.CustomerStableSyncId,
            command.Amount);
        // The settlement figure passed is 0.01 when any settlement payment source operation id is
        // recorded and 0 otherwise. A table is passed only for DineIn orders. Refund issuing is
        // always allowed in this evaluation.
        var reversalState = new DraviLin.PosKernel.Customers.PosOrderCustomerAccountTransferReversalSnapshot(
            order.OrderStableSyncId,
            order.Version,
            order.Status,
            current.CustomerStableSyncId,
            current.HasActiveCustomerAccountCharge ?? transferredHere.Count != 0,
            order.AmountDue,
            current.CustomerAccountSettlementPaymentSourceOperationIds is { Count: > 0 }
                ? 0.01m
                : 0m,
            string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
                ? order.TableStableSyncId
                : null,
            null,
            tableHeldByAnotherOpenOrder,
            customer.CurrentBalance,
            CanIssueRefund: true);
        // The kernel decides acceptance from these inputs alone; everything it needs was gathered
        // above.
        var result = DraviLin.PosKernel.Customers.PosOrderCustomerAccountTransferReversalKernel.Evaluate(
            request,
            reversalState,
            DraviLin.PosKernel.Customers.PosOrderCustomerAccountTransferReversalMode.FirstDecision);
        // A null rejection code is reported as "order-changed".
        if (result.Disposition != DraviLin.PosKernel.Customers.PosOrderCustomerAccountTransferReversalDisposition.Accepted)
            throw new HybridEdgeCustomerAccountTransferReversalRefusedException(result.RejectionCode ?? "order-changed");
        // The signed mutation must carry the amount and resulting balance the kernel computed. For
        // example, a kernel result of 20 reversed and a new balance of 30 must appear exactly in
        // the mutation.
        if (mutation.Amount != result.ReversedAmount ||
            mutation.ResultingBalance != result.ResultingCustomerBalance)
            throw new InvalidDataException("The customer financial mutation does not match the reversal.");

        // This is the last cancellation point; from here on the method only hashes and has no
        // awaits.
        cancellationToken.ThrowIfCancellationRequested();
        // Member names become JSON keys, so renaming or reordering the sources here changes both
        // digests.
        var mutationPreimage = new
        {
            mutation.CustomerId,
            mutation.CustomerStableSyncId,
            mutation.ExpectedCustomerRevision,
            mutation.ExpectedBalance,
            mutation.ExpectedIsOpenAccount,
            mutation.ResultingCustomerRevision,
            mutation.ResultingBalance,
            mutation.Amount,
            mutation.AdjustmentKind,
            mutation.TransactionType,
            mutation.SourceOperationId
        };
        // Binds the command bytes, both pin payload hashes, the order and customer pre-state, the
        // kernel pre-state hash and the mutation into one digest. A change to any of these
        // produces a different precondition hash.
        var expectedPreconditionEvidenceSha256 = HashCanonical(new
        {
            typed.CommandType,
            CommandPayloadSha256 = Sha(typed.GetCanonicalPayloadJsonUtf8()),
            CustomerPayloadSha256 = customers.Pin.PayloadSha256,
            CustomerStableSyncId = current.CustomerStableSyncId,
            ExpectedOrderVersion = order.Version,
            OrderPayloadSha256 = floor.Pin.PayloadSha256,
            OrderAmountDue = order.AmountDue,
            OrderStableSyncId = order.OrderStableSyncId,
            CustomerSnapshotHash = customer.SnapshotHash,
            result.PreStateSha256,
            CustomerMutation = mutationPreimage
        });
        // Binds the command inputs to the kernel outcome, including the resulting order version,
        // whether the order returns to the table, and the kernel's result hash.
        var candidatePayload = HashCanonical(new
        {
            typed.CommandType,
            command.Amount,
            command.CustomerStableSyncId,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            result.ResultingOrderVersion,
            result.ReturnsToTable,
            result.ResultSha256,
            CustomerMutation = mutationPreimage
        });
        return new HybridEdgeCommandKernelEvidenceV2(expectedPreconditionEvidenceSha256, candidatePayload);
    }

    /// <summary>
    /// Collects other orders that appear to occupy the table, drops those that local state shows as
    /// closed or moved, and then ignores orders already transferred to a customer account.
    /// </summary>
    private async Task<bool> IsTableHeldByAnotherOpenOrderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        string orderStableSyncId,
        string tableStableSyncId,
        CancellationToken cancellationToken)
    {
        // Validation is scoped to the command's business, user scope and role version, so a floor
        // pin from another scope fails here.
        var floorPayload = DraviLin.Edge.Contracts.Bundles.PosFloorPayloadV3Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            typed.BusinessId,
            typed.UserScopeSha256,
            typed.RoleVersion);
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        // A missing data section or open-order list is treated as no open orders.
        foreach (var order in floorPayload.OrderDetails.Data?.OpenOrders ?? System.Collections.Immutable.ImmutableArray<DraviLin.Edge.Contracts.Bundles.PosFloorOpenOrderV2>.Empty)
        {
            // A floor order counts only if it is a different order on the same table and is not
            // closed. An order whose charge flag is null still counts; only an explicit true
            // excludes it.
            if (order is not null &&
                !string.Equals(order.SyncId, orderStableSyncId, StringComparison.Ordinal) &&
                string.Equals(order.TableSyncId, tableStableSyncId, StringComparison.Ordinal) &&
                !TransferReversalClosedStatuses.Contains(order.Status) &&
                order.HasActiveCustomerAccountCharge != true)
                candidates.Add(order.SyncId);
        }

        // Without a local order store, the result rests on the floor pin and the transfer markers
        // only.
        var localOrders = _localCurrentOrders;
        if (localOrders is not null)
        {
            var localKeys = await localOrders.ReadOperationalTableOrderKeysAsync(
                typed.BusinessId,
                typed.NodeId,
                tableStableSyncId,
                cancellationToken).ConfigureAwait(false);
            // Local keys for this table are added regardless of their status; the next loop
            // filters them.
            foreach (var key in localKeys ?? Array.Empty<LocalCurrentOrderKey>())
            {
                if (!string.Equals(key.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
                    candidates.Add(key.OrderStableSyncId);
            }
            // Iterates over a copy, because removing from the set while enumerating it would
            // throw.
            foreach (var candidate in candidates.ToArray())
            {
                var persisted = await localOrders.ReadAsync(
                    connection,
                    transaction,
                    new LocalCurrentOrderKey(typed.BusinessId, typed.NodeId, candidate),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                // A candidate is dropped only when its local projection exists and shows a closed
                // status or a different table; a missing or unprojectable row keeps it.
                if (LocalCurrentOrderStore.TryCreateOperationalProjection(persisted, out var local) && local is not null &&
                    (TransferReversalClosedStatuses.Contains(local.Status) || !string.Equals(local.TableStableSyncId, tableStableSyncId, StringComparison.Ordinal)))
                    candidates.Remove(candidate);
            }
        }
        // Returns false early, which avoids an empty marker query.
        if (candidates.Count == 0) return false;
        var onAccount = await HybridEdgeCustomerAccountTransferMarkerV1.ReadTransferredOrderIdsAsync(
            connection,
            transaction,
            typed.BusinessId,
            typed.NodeId,
            candidates,
            cancellationToken).ConfigureAwait(false);
        // The table counts as held if even one remaining candidate has no transfer marker.
        return candidates.Any(candidate => !onAccount.Contains(candidate));
    }

    /// <summary>
    /// Returns a copy with the active charge and local settlement candidate cleared and the
    /// settlement source ids passed through the reset helper; the input record is left unchanged.
    /// </summary>
    internal static CustomerAccountChargeStateV2 ApplyCustomerAccountTransferReversal(
        CustomerAccountChargeStateV2 current)
    {
        ArgumentNullException.ThrowIfNull(current);
        return current with
        {
            HasActiveCustomerAccountCharge = false,
            CustomerAccountSettlementPaymentSourceOperationIds =
                ResetSettlementPaymentSourceOperationIds(
                    current.CustomerAccountSettlementPaymentSourceOperationIds),
            HasLocalChargeSettlementCandidate = false
        };
    }

    private static DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCustomerAccountTransferReversalCommandV1
        ParseOrderCustomerAccountTransferReversalCommand(HybridEdgeTypedPosCommandV2 typed)
    {
        var canonical = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            // The document must be disposed before the finally block wipes the buffer it was
            // parsed from.
            using var document = JsonDocument.Parse(canonical);
            if (!DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCustomerAccountTransferReversalCommandV1.TryParse(
                    document.RootElement,
                    out var command) ||
                command is null ||
                !string.Equals(command.OrderStableSyncId, typed.AggregateId, StringComparison.Ordinal) ||
                command.ExpectedOrderVersion != typed.ExpectedAggregateVersion)
                throw new InvalidDataException("The customer-account transfer reversal payload is invalid.");
            return command;
        }
        catch (JsonException exception)
        {
            // Malformed JSON is reported as InvalidDataException with the same message as a
            // semantic mismatch, which IsFailClosed also covers.
            throw new InvalidDataException(
                "The customer-account transfer reversal payload is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Matching ignores case, so "completed" and "COMPLETED" both count as closed.
    /// </summary>
    private static readonly HashSet<string> TransferReversalClosedStatuses =
        new(
            new[]
            {
                "Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged"
            },
            StringComparer.OrdinalIgnoreCase);

    private sealed partial record CustomerCurrentPrefixV2(
        string CustomerStableSyncId,
        long ExpectedCustomerRevision,
        long SignedCustomerRevision);

    /// <summary>
    /// Carries a contact's identity, positive revision and details, as produced by ToCustomerState.
    /// </summary>
    private sealed record CustomerState(
        string CustomerStableSyncId,
        long Revision,
        string? Name,
        string? Phone,
        string? Email,
        string? Address,
        string? Notes,
        bool IsActive);
}
