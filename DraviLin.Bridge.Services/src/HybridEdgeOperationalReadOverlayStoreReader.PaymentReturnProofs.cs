/*
 * Decides whether an order command's overlay entry has exact proof against current verified state,
 * and reads customer-create journal provenance. Each proof reads the entry's protected command in
 * the caller's transaction and checks its bundle pins against the entry and the caller's business
 * and node. It then loads the pinned bundle generations from the cache store, passes them to a
 * resolver, and requires the resolved order id and version to match the entry's aggregate id and
 * previous version. The cache store, bundle verifier and resolver fields are read into locals
 * first; when any of them is null, the proof reports no proof instead of throwing.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader
    : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns true only when the resolved current refund state belongs to the entry's order at
    /// exactly the entry's previous version. Validation and data failures of the listed kinds
    /// become false rather than exceptions.
    /// </summary>
    private async Task<bool> HasExactCurrentRefundPrefixProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        // Copying the fields into locals lets the null checks and every later use see the same
        // instances.
        LocalNodeEdgeBundleCacheStore? cacheStore = _cacheStore;
        HybridEdgeBundleVerifier? bundleVerifier = _bundleVerifier;
        HybridEdgeCurrentOrderRefundStateResolverV2? resolver =
            _currentOrderRefundStateResolver;
        // A missing collaborator, or an entry that is not a non-terminal floor financial refund
        // candidate, means there is nothing to prove, so the result is false.
        if (cacheStore is null
            || bundleVerifier is null
            || resolver is null
            || !IsNonTerminalFloorFinancialCandidate(entry)
            || !IsFloorOrderRefundEntry(entry))
        {
            return false;
        }

        try
        {
            // The command is read through the caller's connection and transaction, so it and the
            // bundle generations come from one consistent snapshot.
            HybridEdgeTypedPosCommandV2 command =
                await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken).ConfigureAwait(false);
            // Supplies the floor and targets pins through out parameters. If it throws one of the
            // exception types filtered below, the result is false.
            RequireVerifiedCurrentRefundFloorPins(
                command,
                entry,
                businessId,
                nodeId,
                entry.AggregateId,
                out HybridEdgeCommandDispatchBundlePinV2 floorPin,
                out HybridEdgeCommandDispatchBundlePinV2 targetsPin);
            // Take(2) is enough to tell none, one and duplicates apart. Exactly one payment-policy
            // pin is required.
            HybridEdgeCommandDispatchBundlePinV2[] policyPins =
                command.BundlePins
                    .Where(pin => string.Equals(
                        pin.BundleType,
                        "pos-payment-policy-v1",
                        StringComparison.Ordinal))
                    .Take(2)
                    .ToArray();
            // A command with zero or two policy pins cannot be resolved unambiguously. For
            // example, two pins give Length 2, and the method returns false.
            if (policyPins.Length != 1)
            {
                return false;
            }

            using HybridEdgeCommandJournalV2ExactGeneration floor =
                await cacheStore.ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    command,
                    floorPin,
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false);
            using HybridEdgeCommandJournalV2ExactGeneration targets =
                await cacheStore.ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    command,
                    targetsPin,
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false);
            using HybridEdgeCommandJournalV2ExactGeneration policy =
                await cacheStore.ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    command,
                    policyPins[0],
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false);
            using HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations =
                new(ImmutableArray.Create(
                    floor, targets, policy));
            // The set holds the generations in the fixed order floor, targets, policy. The set and
            // each generation are disposed when the try block's scope ends.
            PosOrderRefundRuntimeCurrentState current =
                await resolver.ResolveAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    cancellationToken).ConfigureAwait(false);
            // For an entry with AggregateId "o1" and PreviousAggregateVersion 7, the snapshot must
            // report "o1" and version 7. Version 8 would mean the order has already moved past
            // this refund's starting point.
            return current is not null
                && string.Equals(
                    current.Snapshot.OrderStableSyncId,
                    entry.AggregateId,
                    StringComparison.Ordinal)
                && current.Snapshot.OrderVersion ==
                    entry.PreviousAggregateVersion;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown first so the exception filter below cannot turn it into a
            // plain false.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or InvalidDataException
                or IOException
                or CryptographicException
                or SqliteException
                or InvalidOperationException
                or JsonException
                or FormatException
                or OverflowException
                or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only these data, parsing, crypto and storage failures map to "no proof"; any other
            // exception propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Resolves the current payment order state for a payment-creating entry, or returns null when
    /// a collaborator is missing. Unlike the refund proof, invalid command data throws here instead
    /// of yielding null.
    /// </summary>
    private async Task<PosPaymentManualRuntimeOrderState?>
        ReadVerifiedCurrentPaymentFloorPrefixForOutOfScopeProofAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        LocalNodeEdgeBundleCacheStore? cacheStore = _cacheStore;
        HybridEdgeBundleVerifier? bundleVerifier = _bundleVerifier;
        HybridEdgeCurrentPaymentOrderStateResolver? resolver =
            _currentPaymentOrderStateResolver;
        // The caller treats null as no proof.
        if (cacheStore is null || bundleVerifier is null || resolver is null)
            return null;
        HybridEdgeTypedPosCommandV2 command =
            await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
        RequireVerifiedCurrentPaymentFloorPins(
            command,
            entry,
            businessId,
            nodeId,
            entry.AggregateId,
            out HybridEdgeCommandDispatchBundlePinV2 floorPin,
            out HybridEdgeCommandDispatchBundlePinV2 openOrdersPin);
        // The protected command must parse as a payment draft; otherwise the overlay is treated as
        // invalid.
        if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                command,
                out HybridEdgePosPaymentCommandDraftV2? paymentDraft)
            || paymentDraft is null)
        {
            throw InvalidCurrentLocalOverlay();
        }
        // Take(2) separates a single customer-read pin from duplicates, which the next check
        // relies on.
        HybridEdgeCommandDispatchBundlePinV2[] customerPins =
            command.BundlePins
                .Where(pin => string.Equals(
                    pin.BundleType,
                    "pos-customer-read-v1",
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
        // A draft without a customer financial mutation must carry no customer pin, and a draft
        // with one must carry exactly one. For example, a mutation with two pins is rejected.
        if ((paymentDraft.CustomerFinancialMutation is null
                && customerPins.Length != 0)
            || (paymentDraft.CustomerFinancialMutation is not null
                && customerPins.Length != 1))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Capacity matches the two or three generations loaded below: floor, open orders, and
        // optionally customer.
        List<HybridEdgeCommandJournalV2ExactGeneration> generations =
            new(paymentDraft.CustomerFinancialMutation is null ? 2 : 3);
        // The finally block disposes every generation added so far, even when a later read throws.
        // If the open-orders read fails, the already loaded floor generation is still disposed.
        try
        {
            generations.Add(await cacheStore.ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                floorPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false));
            generations.Add(await cacheStore.ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                openOrdersPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false));
            // The customer bundle generation is needed only when the payment changes customer
            // finances.
            if (paymentDraft.CustomerFinancialMutation is not null)
            {
                generations.Add(await cacheStore.ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    command,
                    customerPins[0],
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false));
            }

            using HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations =
                new(ImmutableArray.CreateRange(generations));
            // The resolver is awaited inside the try, so the generations stay undisposed until it
            // has finished with them.
            return await resolver.ResolveAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (HybridEdgeCommandJournalV2ExactGeneration generation in
                     generations)
            {
                generation.Dispose();
            }
        }
    }

    /// <summary>
    /// Proves a payment reversal or refund entry in one of two ways. The first is a unique signed
    /// baseline in the targets bundle. The second is a chain back to the source payment entry,
    /// whose own floor prefix is verified, followed by local source evidence that must match the
    /// command's source binding field by field.
    /// </summary>
    private async Task<bool> HasExactPaymentReturnProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        LocalNodeEdgeBundleCacheStore? cacheStore = _cacheStore;
        HybridEdgeBundleVerifier? bundleVerifier = _bundleVerifier;
        HybridEdgePosLocalPaymentSourceEvidenceResolverV1?
            localSourceResolver = _localPaymentSourceEvidenceResolver;
        // Missing collaborators give false, but the pin and binding checks below throw on invalid
        // data rather than returning false.
        if (cacheStore is null
            || bundleVerifier is null
            || localSourceResolver is null)
        {
            return false;
        }

        HybridEdgeTypedPosCommandV2 command =
            await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
        // Throws unless the command agrees with the entry, business and node, and carries exactly
        // one policy pin and one targets pin.
        RequireVerifiedCurrentPaymentReturnPins(
            command,
            entry,
            businessId,
            nodeId,
            out HybridEdgeCommandDispatchBundlePinV2 policyPin,
            out HybridEdgeCommandDispatchBundlePinV2 targetsPin);
        using HybridEdgeCommandJournalV2ExactGeneration targets =
            await cacheStore.ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                targetsPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        // A signed baseline for this order at the previous version proves the entry on its own.
        // The source lookup and policy read are then skipped.
        if (HybridEdgeCommandJournalV2Store
            .HasUniqueSignedPaymentReturnOrderBaseline(
                command,
                targets,
                entry.PreviousAggregateVersion))
        {
            return true;
        }

        // Extracts the source payment identity from the command payload, according to whether it
        // is a reversal or a refund.
        CurrentPaymentReturnSourceBinding sourceBinding =
            ReadCurrentPaymentReturnSourceBinding(command, entry);
        // Reads the order's active chain so the source payment entry can be located by its
        // operation id.
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> sourceEntries =
            await _store.ReadActiveChainAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                "order",
                entry.AggregateId,
                cancellationToken).ConfigureAwait(false);
        // Take(2) detects a duplicated source operation id, which the next check rejects.
        HybridEdgeAggregateOverlayEntryV2[] paymentEntries =
            sourceEntries
                .Where(candidate => string.Equals(
                    candidate.OperationId,
                    sourceBinding.PaymentSourceOperationId,
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
        // The source must be a single manual or cash payment creation. An entry with the matching
        // id but any other command type gives false.
        if (paymentEntries.Length != 1
            || (paymentEntries[0].CommandType is not "payment.manual-created"
                and not "payment.cash-created"))
        {
            return false;
        }

        // Re-verifies the source payment's own floor prefix. Invalid data in that entry throws
        // rather than returning false.
        PosPaymentManualRuntimeOrderState? sourcePrefix =
            await ReadVerifiedCurrentPaymentFloorPrefixForOutOfScopeProofAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                paymentEntries[0],
                cancellationToken).ConfigureAwait(false);
        // The prefix is compared with the source entry's previous version, not the return's. A
        // source payment that started at order version 3 must resolve to order version 3.
        if (sourcePrefix is null
            || !string.Equals(
                sourcePrefix.Order.OrderStableSyncId,
                entry.AggregateId,
                StringComparison.Ordinal)
            || sourcePrefix.Order.Version !=
                paymentEntries[0].PreviousAggregateVersion)
        {
            return false;
        }
        using HybridEdgeCommandJournalV2ExactGeneration policy =
            await cacheStore.ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                policyPin,
                bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        // The policy payload is validated with the command's business, user scope hash and role
        // version.
        PosPaymentPolicyPayloadV1 policyPayload =
            PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                policy.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
        // The targets payload additionally receives the targets generation's issue time for
        // validation.
        PosPaymentReversalTargetsPayloadV2 targetsPayload =
            PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                targets.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                targets.IssuedAtUtc);
        // The resolver receives the order at the return's previous version together with the
        // binding's source operation and payment type.
        HybridEdgePosLocalPaymentSourceEvidenceV1? sourceEvidence =
            await localSourceResolver.ResolveAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                entry.AggregateId,
                sourceBinding.PaymentSourceOperationId,
                entry.PreviousAggregateVersion,
                policyPayload,
                sourceBinding.PaymentTypeStableSyncId,
                targetsPayload,
                cancellationToken).ConfigureAwait(false);
        // Every identity field of the evidence must equal the binding. The original payment result
        // hash is compared with FixedSha.
        return sourceEvidence is not null
            && string.Equals(
                sourceEvidence.OrderStableSyncId,
                entry.AggregateId,
                StringComparison.Ordinal)
            && sourceEvidence.OrderVersion ==
                entry.PreviousAggregateVersion
            && string.Equals(
                sourceEvidence.SourcePaymentOperationId,
                sourceBinding.PaymentSourceOperationId,
                StringComparison.Ordinal)
            && string.Equals(
                sourceEvidence.PaymentTypeStableSyncId,
                sourceBinding.PaymentTypeStableSyncId,
                StringComparison.Ordinal)
            && sourceEvidence.PaymentRevision ==
                sourceBinding.ExpectedPaymentRevision
            && string.Equals(
                sourceEvidence.OriginalPaymentReceiptId,
                sourceBinding.OriginalPaymentReceiptId,
                StringComparison.Ordinal)
            && FixedSha(
                sourceEvidence.OriginalPaymentResultSha256,
                sourceBinding.OriginalPaymentResultSha256);
    }

    /// <summary>
    /// Maps the protected command's payload to the source payment it returns. Any other command
    /// type, or a payload naming a different order or expected version, throws.
    /// </summary>
    private static CurrentPaymentReturnSourceBinding
        ReadCurrentPaymentReturnSourceBinding(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeAggregateOverlayEntryV2 entry)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        switch (entry.CommandType)
        {
            // The reversal payload must target the entry's order and expect the entry's previous
            // version.
            case "payment.reversed":
                if (!HybridEdgePosPaymentReversalCommandParser
                        .TryParseProtectedCommand(
                            command,
                            out HybridEdgePosPaymentReversalPayloadV1?
                                reversal)
                    || reversal is null
                    || !string.Equals(
                        reversal.OrderStableSyncId,
                        entry.AggregateId,
                        StringComparison.Ordinal)
                    || reversal.ExpectedOrderVersion !=
                        entry.PreviousAggregateVersion)
                {
                    throw InvalidCurrentLocalOverlay();
                }

                return new CurrentPaymentReturnSourceBinding(
                    reversal.PaymentSourceOperationId,
                    reversal.OriginalPaymentReceiptId,
                    reversal.OriginalPaymentResultSha256,
                    reversal.PaymentTypeStableSyncId,
                    reversal.ExpectedPaymentRevision);
            // The refund payload is parsed from the command's canonical UTF-8 JSON bytes.
            case "payment.refunded":
                // Starting from an empty array lets the finally block zero the buffer safely even
                // if reading the payload throws.
                byte[] canonicalRefund = Array.Empty<byte>();
                try
                {
                    canonicalRefund = command.GetCanonicalPayloadJsonUtf8();
                    HybridEdgePosPaymentRefundPayloadV1 refund =
                        HybridEdgePosPaymentRefundPayloadV1.Parse(canonicalRefund);
                    if (!string.Equals(
                            refund.OrderStableSyncId,
                            entry.AggregateId,
                            StringComparison.Ordinal)
                        || refund.ExpectedOrderVersion !=
                            entry.PreviousAggregateVersion)
                    {
                        throw InvalidCurrentLocalOverlay();
                    }

                    return new CurrentPaymentReturnSourceBinding(
                        refund.PaymentSourceOperationId,
                        refund.OriginalPaymentReceiptId,
                        refund.OriginalPaymentResultSha256,
                        refund.PaymentTypeStableSyncId,
                        refund.ExpectedPaymentRevision);
                }
                finally
                {
                    // The canonical payload bytes are wiped after parsing on both the success path
                    // and the throwing path.
                    CryptographicOperations.ZeroMemory(canonicalRefund);
                }
            // Only reversals and refunds have a source binding.
            default:
                throw InvalidCurrentLocalOverlay();
        }
    }

    /// <summary>
    /// Checks the command against the entry and the caller's business and node, then selects the
    /// single policy pin and single targets pin. Any mismatch throws.
    /// </summary>
    private static void RequireVerifiedCurrentPaymentReturnPins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        out HybridEdgeCommandDispatchBundlePinV2 policyPin,
        out HybridEdgeCommandDispatchBundlePinV2 targetsPin)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        // These placeholders are replaced only after exactly one pin of each type is found.
        policyPin = null!;
        targetsPin = null!;
        if (entry.CommandType is not "payment.reversed"
            and not "payment.refunded")
        {
            throw InvalidCurrentLocalOverlay();
        }

        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // A registry failure is rethrown as InvalidDataException, so callers see a data
            // problem rather than an argument problem.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                command.CommandType,
                command.CommandContractVersion,
                command.EngineVersion);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(
                "The protected payment-return command is not registered.", ex);
        }

        // A reversal's entry must record order payment state, while a refund's entry must record
        // the refund payload.
        string expectedPayloadKind = entry.CommandType == "payment.reversed"
            ? "pos-order-payment-state-v1"
            : "pos-payment-refund-v1";
        // The previous version must lie between 1 and long.MaxValue minus 1, so adding 1 cannot
        // overflow. The resulting version must be exactly one higher, for example 5 then 6. The
        // command must also have no branch and target the "order" aggregate.
        if (descriptor != command.Descriptor
            || !string.Equals(
                command.CommandType,
                entry.CommandType,
                StringComparison.Ordinal)
            || command.BusinessId != businessId
            || !string.Equals(
                command.NodeId,
                nodeId,
                StringComparison.Ordinal)
            || command.BranchId.HasValue
            || !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateId,
                entry.AggregateId,
                StringComparison.Ordinal)
            || command.ExpectedAggregateVersion !=
                entry.PreviousAggregateVersion
            || entry.PreviousAggregateVersion is <= 0 or long.MaxValue
            || entry.ResultingAggregateVersion !=
                entry.PreviousAggregateVersion + 1L
            || !string.Equals(
                command.OperationId,
                entry.OperationId,
                StringComparison.Ordinal)
            || !string.Equals(
                entry.PayloadKind,
                expectedPayloadKind,
                StringComparison.Ordinal)
            || !descriptor.RequiresExpectedAggregateVersion
            || !descriptor.OfflineAdmissionEnabled
            || !HasExactPayloadResolvedBundlePinSet(command, descriptor))
        {
            throw InvalidCurrentLocalOverlay();
        }

        // Take(2) on each pin type distinguishes a single pin from duplicates.
        HybridEdgeCommandDispatchBundlePinV2[] targetPins =
            command.BundlePins
                .Where(pin => string.Equals(
                    pin.BundleType,
                    "pos-payment-reversal-targets-v2",
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
        HybridEdgeCommandDispatchBundlePinV2[] policyPins =
            command.BundlePins
                .Where(pin => string.Equals(
                    pin.BundleType,
                    "pos-payment-policy-v1",
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
        // Zero or duplicate pins of either type make the overlay invalid.
        if (targetPins.Length != 1
            || policyPins.Length != 1)
        {
            throw InvalidCurrentLocalOverlay();
        }

        policyPin = policyPins[0];
        targetsPin = targetPins[0];
    }

    /// <summary>
    /// Loads the journal rows for the customer creations that the contacts depend on and checks
    /// each row against its contact's dependency. The provenance is returned in local-sequence
    /// order.
    /// </summary>
    private static async Task<IReadOnlyList<
        HybridEdgeLocalCustomerCreateReadProvenanceV1>>
        ReadLocalCustomerCreateProvenancesInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            IReadOnlyList<HybridEdgeLocalCustomerContactV1> contacts,
            CancellationToken cancellationToken)
    {
        // With no contacts there is nothing to verify, so no query is issued.
        if (contacts.Count == 0)
            return Array.Empty<HybridEdgeLocalCustomerCreateReadProvenanceV1>();

        // ToDictionary throws ArgumentException if two contacts share a create operation id.
        Dictionary<string, HybridEdgeLocalCustomerContactV1> expected =
            contacts.ToDictionary(
                contact => contact.CreateDependency.OperationId,
                StringComparer.Ordinal);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The operation ids arrive as one JSON array parameter that SQLite's json_each expands, so
        // a single parameter carries any number of ids. Only unbranched customer creations in the
        // four listed transport states are returned.
        command.CommandText =
            """
            SELECT journal.operation_id, journal.receipt_id,
                   journal.local_sequence, journal.aggregate_id,
                   journal.command_sha256,
                   journal.deterministic_result_hash,
                   journal.transport_state
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.business_id = $businessId
              AND journal.branch_id IS NULL
              AND journal.aggregate_type = 'customer'
              AND journal.command_type = $commandType
              AND journal.transport_state IN (
                  'pending', 'dispatching', 'ack_uncertain', 'acked')
              AND journal.operation_id IN (
                  SELECT value FROM json_each($operationIdsJson))
            ORDER BY journal.local_sequence, journal.operation_id;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue(
            "$commandType",
            "customer.created");
        // The dictionary keys are serialized as a JSON array of strings for json_each.
        command.Parameters.AddWithValue(
            "$operationIdsJson",
            JsonSerializer.Serialize(expected.Keys));
        List<HybridEdgeLocalCustomerCreateReadProvenanceV1> result = new(
            expected.Count);
        // The seen set rejects a second row for the same operation id.
        HashSet<string> seen = new(StringComparer.Ordinal);
        await using DbDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string operationId = reader.GetString(0);
            string receiptId = reader.GetString(1);
            long localSequence = reader.GetInt64(2);
            string customerStableSyncId = reader.GetString(3);
            string commandSha = reader.GetString(4);
            string resultSha = reader.GetString(5);
            string transportState = reader.GetString(6);
            // Each row must be an expected, not-yet-seen operation. Its customer id, receipt and
            // result hash must match the contact, its command hash must be 64 lowercase hex
            // characters, and its sequence must be positive.
            if (!expected.TryGetValue(operationId, out HybridEdgeLocalCustomerContactV1? contact)
                || !seen.Add(operationId)
                || !string.Equals(
                    customerStableSyncId,
                    contact.Contact.CustomerStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    receiptId,
                    contact.CreateDependency.ReceiptId,
                    StringComparison.Ordinal)
                || !FixedSha(resultSha, contact.CreateDependency.ResultSha256)
                || !IsSha256(commandSha)
                || localSequence <= 0)
            {
                throw new InvalidDataException(
                    "The local customer-create journal provenance is invalid.");
            }

            // The transport state is kept as read; the query already limits it to the four listed
            // states.
            result.Add(new HybridEdgeLocalCustomerCreateReadProvenanceV1(
                operationId,
                receiptId,
                localSequence,
                commandSha,
                resultSha,
                transportState));
        }

        // Every accepted row is a distinct expected id, so equal counts mean each dependency was
        // found. A creation in another transport state, for example, leaves the count short.
        if (result.Count != expected.Count)
            throw new InvalidDataException(
                "The local customer-create journal provenance is incomplete.");
        return result.AsReadOnly();
    }

    /// <summary>
    /// Accepts only lowercase hex. A 64-character value containing 'A' fails.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is not null
            && value.Length == 64
            && value.All(static character => character is
                >= '0' and <= '9'
                or >= 'a' and <= 'f');

    /// <summary>
    /// Requires a non-blank value no longer than the limit, with no surrounding whitespace, in
    /// Unicode normalization form C and free of control characters. " abc" fails because trimming
    /// changes it.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximumLength
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.IsNormalized(NormalizationForm.FormC)
            && value.All(static character => !char.IsControl(character));
}
