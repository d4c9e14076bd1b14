/*
 * Checks locally journaled order overlay entries against their protected commands and the bundle
 * pins those commands carry, then rebuilds a signed base order state from verified bundle
 * generations. The Require…Pins helpers match an entry's command type, payload kind, business,
 * node, aggregate id and version step against the registered command descriptor, and return
 * exactly one pin for each required bundle type. The two floor-base readers filter entries by
 * command type and walk them in LocalSequence then OperationId order. For each entry they read the
 * protected command and every pinned generation inside the caller's SQLite transaction, evaluate
 * that evidence, and fold each accepted state into one candidate through
 * SelectCurrentProtectedFloorCandidate. A mismatch throws the exception built by
 * InvalidCurrentLocalOverlay rather than skipping the entry.
 */
using System;using System.Collections.Generic;using System.Data;using System.Globalization;using System.IO;using System.Linq;using System.Runtime.CompilerServices;using System.Security.Cryptography;using System.Text;using System.Threading;using System.Threading.Tasks;using DraviLin.Edge.Contracts;using DraviLin.Edge.Contracts.Bundles;using DraviLin.Edge.Contracts.Transport;using DraviLin.PosKernel;using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;
internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader:
IHybridEdgeOperationalReadOverlayReader {
    /// <summary>
    /// Parses a table-merge overlay payload and returns it only when its aggregate type, ids,
    /// versions and both SHA-256 values agree with the overlay entry that carried it; any
    /// disagreement throws.
    /// </summary>
    private static HybridEdgePosOrderTableMergeOverlayPayloadV2 ParseVerifiedCurrentTableMergeOrderOverlay(
        HybridEdgeAggregateOverlayEntryV2 entry) {
        // The canonical JSON bytes are kept in a local so that the finally block clears the same
        // buffer that Parse read.
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try {
            var parsed = HybridEdgePosOrderTableMergeOverlayPayloadV2.Parse(payload);
            // Both the entry header (command type and payload kind) and the parsed body are
            // checked, so a body stored under another entry's header is rejected. The entry's
            // CommandSha256 is compared with the payload's CommandSha256, and the entry's
            // ResultSha256 with the payload's KernelResultSha256.
            if (entry.CommandType != "order.table-merge-requested" ||
                entry.PayloadKind != "pos-order-table-merge-order-v2" ||
                !string.Equals(parsed.AggregateType, "order", StringComparison.Ordinal) ||
                !string.Equals(entry.OperationId, parsed.OperationId, StringComparison.Ordinal) ||
                !string.Equals(entry.AggregateId, parsed.AggregateId, StringComparison.Ordinal) ||
                entry.PreviousAggregateVersion != parsed.PreviousAggregateVersion ||
                entry.ResultingAggregateVersion != parsed.ResultingAggregateVersion ||
                !FixedSha(entry.CommandSha256, parsed.CommandSha256) ||
                !FixedSha(entry.ResultSha256, parsed.KernelResultSha256)) {
                throw InvalidCurrentLocalOverlay();
            }
            return parsed;
        } finally {
            // Runs on success and on throw, so the payload bytes are zeroed even when Parse or one
            // of the checks rejects them.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// True only when every binding field of the two merge payloads matches: operation id,
    /// occurrence time, the source and target order and table ids, all eight previous and resulting
    /// versions, and the command, kernel-result and bundle-binding hashes. Strings are compared
    /// ordinally.
    /// </summary>
    private static bool HasEquivalentCurrentTableMergeBinding(
        HybridEdgePosOrderTableMergeOverlayPayloadV2 left,
        HybridEdgePosOrderTableMergeOverlayPayloadV2 right) {
        return string.Equals(left.OperationId, right.OperationId, StringComparison.Ordinal) &&
               left.OccurredAtUtc == right.OccurredAtUtc &&
               string.Equals(left.SourceOrderStableSyncId, right.SourceOrderStableSyncId, StringComparison.Ordinal) &&
               string.Equals(left.TargetOrderStableSyncId, right.TargetOrderStableSyncId, StringComparison.Ordinal) &&
               string.Equals(left.SourceTableStableSyncId, right.SourceTableStableSyncId, StringComparison.Ordinal) &&
               string.Equals(left.TargetTableStableSyncId, right.TargetTableStableSyncId, StringComparison.Ordinal) &&
               left.PreviousSourceOrderVersion == right.PreviousSourceOrderVersion &&
               left.ResultingSourceOrderVersion == right.ResultingSourceOrderVersion &&
               left.PreviousTargetOrderVersion == right.PreviousTargetOrderVersion &&
               left.ResultingTargetOrderVersion == right.ResultingTargetOrderVersion &&
               left.PreviousSourceTableOccupancyVersion == right.PreviousSourceTableOccupancyVersion &&
               left.ResultingSourceTableOccupancyVersion == right.ResultingSourceTableOccupancyVersion &&
               left.PreviousTargetTableOccupancyVersion == right.PreviousTargetTableOccupancyVersion &&
               left.ResultingTargetTableOccupancyVersion == right.ResultingTargetTableOccupancyVersion &&
               FixedSha(left.CommandSha256, right.CommandSha256) &&
               FixedSha(left.KernelResultSha256, right.KernelResultSha256) &&
               FixedSha(left.BundleBindingSha256, right.BundleBindingSha256);
    }

    /// <summary>
    /// Checks a protected table command against its overlay entry and returns its single
    /// pos-bootstrap-v1 pin and single pos-floor-v3 pin. The caller passes the command type and
    /// payload kind it expects, and both must match exactly.
    /// </summary>
    private static void RequireVerifiedCurrentTableFloorPins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string primaryOrderStableSyncId,
        string expectedCommandType,
        string expectedPayloadKind,
        out HybridEdgeCommandDispatchBundlePinV2 bootstrapPin,
        out HybridEdgeCommandDispatchBundlePinV2 floorPin) {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        // The out parameters are set to null! to satisfy definite assignment. Throwing paths leave
        // them unusable, and real pins are written only after every check has passed.
        bootstrapPin = null!;floorPin = null!;
        // The entry's command type is checked before the registry lookup, so a mismatched entry
        // fails without consulting the registry.
        if (!string.Equals(
                    entry.CommandType,
                    expectedCommandType,
                    StringComparison.Ordinal)) {
            throw InvalidCurrentLocalOverlay();
        }
        // A registry miss surfaces from Require as ArgumentException and is rewrapped as
        // InvalidDataException, with the original kept as the inner exception.
        HybridEdgePosCommandDescriptorV2 descriptor; try {
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                command.CommandType,
                command.CommandContractVersion,
                command.EngineVersion
            );
        } catch (ArgumentException ex) {
            throw new InvalidDataException(
                "The protected table command is not registered.", ex
            );
        }
        // The command must hold the exact descriptor instance the registry returned, not an equal
        // copy. It must also match on business, node, null branch, order aggregate, aggregate id
        // and operation id. The version step must be exactly one: previous 7 requires resulting 8.
        // Previous must be positive and below long.MaxValue, and because || short-circuits, the +1
        // is never evaluated at long.MaxValue, where unchecked addition would wrap.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            !string.Equals(
                command.CommandType,
                expectedCommandType,
                StringComparison.Ordinal
            ) ||
            command.BusinessId != businessId ||
            !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) ||
            command.BranchId is not null ||
            !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                command.AggregateId,
                primaryOrderStableSyncId,
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                entry.AggregateId,
                primaryOrderStableSyncId,
                StringComparison.Ordinal
            ) ||
            command.ExpectedAggregateVersion !=
                entry.PreviousAggregateVersion ||
            entry.PreviousAggregateVersion <= 0 ||
            entry.PreviousAggregateVersion == long.MaxValue ||
            entry.ResultingAggregateVersion !=
                entry.PreviousAggregateVersion + 1 ||
            !string.Equals(
                command.OperationId,
                entry.OperationId,
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                entry.PayloadKind,
                expectedPayloadKind,
                StringComparison.Ordinal
            ) ||
            !descriptor.RequiresExpectedAggregateVersion ||
            !descriptor.OfflineAdmissionEnabled ||
            !HasExactPayloadResolvedBundlePinSet(command, descriptor)) {
            throw InvalidCurrentLocalOverlay();
        }
        // Take(2) stops after a second match, which is enough to tell a missing pin, a single pin
        // and a duplicate apart without scanning the whole pin list.
        var bootstrapPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-bootstrap-v1",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        var floorPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        // Length 0 (missing pin) and length 2 (duplicate pin) are both rejected, so only exactly
        // one pin of each type passes.
        if (bootstrapPins.Length != 1 || floorPins.Length != 1) {
            throw InvalidCurrentLocalOverlay();
        }
        bootstrapPin = bootstrapPins[0];
        floorPin = floorPins[0];
    }

    /// <summary>
    /// Same shape as the table check, but fixed to order.refunded with payload kind
    /// pos-order-refund-v1. It returns the pos-floor-v2 pin and the pos-payment-reversal-targets-v2
    /// pin instead of bootstrap and floor-v3 pins.
    /// </summary>
    private static void RequireVerifiedCurrentRefundFloorPins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        out HybridEdgeCommandDispatchBundlePinV2 floorPin,
        out HybridEdgeCommandDispatchBundlePinV2 targetsPin) {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        // Placeholder values for definite assignment only; callers see real pins only when the
        // method returns normally.
        floorPin = null!;targetsPin = null!;
        if (entry.CommandType != "order.refunded") {
            throw InvalidCurrentLocalOverlay();
        }
        HybridEdgePosCommandDescriptorV2 descriptor;   try {
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                command.CommandType,
                command.CommandContractVersion,
                command.EngineVersion
            );
        } catch (ArgumentException ex) {
            throw new InvalidDataException(
                "The protected refund command is not registered.", ex
            );
        }
        // Same rules as the table check, with the command type fixed rather than passed in. For
        // example, an entry with previous version 3 must have resulting version 4, and the command
        // must expect version 3.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.CommandType != "order.refunded" ||
            command.BusinessId != businessId ||
            !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) ||
            command.BranchId is not null ||
            !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                command.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                entry.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal
            ) ||
            command.ExpectedAggregateVersion !=
                entry.PreviousAggregateVersion ||
            entry.PreviousAggregateVersion <= 0 ||
            entry.PreviousAggregateVersion == long.MaxValue ||
            entry.ResultingAggregateVersion !=
                entry.PreviousAggregateVersion + 1 ||
            !string.Equals(
                command.OperationId,
                entry.OperationId,
                StringComparison.Ordinal
            ) ||
            entry.PayloadKind != "pos-order-refund-v1" ||
            !descriptor.RequiresExpectedAggregateVersion ||
            !descriptor.OfflineAdmissionEnabled ||
            !HasExactPayloadResolvedBundlePinSet(command, descriptor)) {
            throw InvalidCurrentLocalOverlay();
        }
        // This path requires the v2 floor bundle, whereas the table and customer paths require
        // pos-floor-v3.
        var floorPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-floor-v2",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        var targetsPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-payment-reversal-targets-v2",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        // Exactly one floor pin and one reversal-targets pin are required; a missing pin or a
        // duplicate of either type rejects the command.
        if (floorPins.Length != 1 || targetsPins.Length != 1) {
            throw InvalidCurrentLocalOverlay();
        }
        floorPin = floorPins[0];
        targetsPin = targetsPins[0];
    }

    /// <summary>
    /// Rebuilds the current state of one order from customer-binding and customer-account-transfer
    /// overlay entries. Returns null when no cache store or bundle verifier is given, or when no
    /// entry yields a state. Every read uses the caller's connection and transaction.
    /// </summary>
    internal static async
        Task<HybridEdgeCurrentOrderStateV1?>
        ReadVerifiedCurrentOrderCustomerFloorBaseAsync(
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            LocalNodeEdgeBundleCacheStore cacheStore,
            HybridEdgeBundleVerifier bundleVerifier,
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(overlayStore);
        // A null overlay store throws, but a missing cache store or verifier yields null rather
        // than an exception.
        if (cacheStore is null || bundleVerifier is null) {
            return null;
        }
        // Holds the running best candidate and stays null if every entry is skipped.
        VerifiedCurrentProtectedFloorBase? selected = null;
        // Ordering by LocalSequence, then ordinal OperationId, fixes the visiting order even when
        // two entries share a sequence, so SelectCurrentProtectedFloorCandidate sees candidates in
        // the same order on every call.
        foreach (var entry in aggregateEntries.Where(static entry =>
                entry.CommandType is "order.customer-bound" or
                    "order.customer-rebound" or
                    "order.customer-account-transferred" or
                    "order.customer-account-transfer-reversed").OrderBy(
                static entry => entry.LocalSequence).ThenBy(
                    static entry => entry.OperationId,
                    StringComparer.Ordinal
                )) {
            cancellationToken.ThrowIfCancellationRequested();
            // Reads the protected command recorded for this exact entry, in the same transaction
            // as the bundle reads that follow.
            var protectedCommand =
                await overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken
                ).ConfigureAwait(false);
            // Throws unless the command matches the entry. On success it yields the bootstrap,
            // floor and customer pins whose generations are read next.
            RequireVerifiedCurrentOrderCustomerFloorPins(
                protectedCommand,
                entry,
                businessId,
                nodeId,
                orderStableSyncId,
                out var bootstrapPin,
                out var floorPin,
                out var customerPin
            );
            // Each pinned generation is read and checked with bundleVerifier against the protected
            // command. bootstrap is acquired just before the using chain, so it is disposed along
            // with the later generations when the block ends or when a later read throws.
            HybridEdgeCommandJournalV2ExactGeneration
                bootstrap = await cacheStore
                .ReadExactVerifiedGenerationAsync(
                    connection,
                    transaction,
                    protectedCommand,
                    bootstrapPin,
                    bundleVerifier,
                    cancellationToken
                )
                .ConfigureAwait(false);
            using (bootstrap)
            using (
                HybridEdgeCommandJournalV2ExactGeneration floor =
                        await cacheStore
                        .ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            protectedCommand,
                            floorPin,
                            bundleVerifier,
                            cancellationToken
                        )
                        .ConfigureAwait(false)
            )
            using (
                HybridEdgeCommandJournalV2ExactGeneration customer =
                        await cacheStore
                        .ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            protectedCommand,
                            customerPin,
                            bundleVerifier,
                            cancellationToken
                        )
                        .ConfigureAwait(false)
            )
            using (var evidence =
                new HybridEdgeCommandJournalV2ExactGenerationSet([
                        bootstrap,
                        floor,
                        customer
                    ])) {
                // A null state means this entry provides no signed base, and the loop moves to the
                // next entry instead of failing.
                var state =
                    HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.
                        CreateVerifiedCurrentOrderCustomerSignedBase(
                            protectedCommand,
                            evidence,
                            true
                        );
                if (state is null) {
                    continue;
                }
                // A returned state must belong to this order and have a version from 1 up to the
                // entry's previous version. With previous version 5, a state at version 3 or 5 is
                // accepted and one at version 6 throws.
                if (!string.Equals(
                            state.Order.OrderStableSyncId,
                            orderStableSyncId,
                            StringComparison.Ordinal
                        ) ||
                    state.Order.Version <= 0 ||
                    state.Order.Version > entry.PreviousAggregateVersion) {
                    throw InvalidCurrentLocalOverlay();
                }
                // The candidate carries the entry's sequence, operation id and a normalized order
                // hash from PosPaymentCreateKernel, and SelectCurrentProtectedFloorCandidate
                // combines it with the selection so far.
                selected = SelectCurrentProtectedFloorCandidate(
                    selected,
                    new VerifiedCurrentProtectedFloorBase(
                        state,
                        entry.LocalSequence,
                        entry.OperationId,
                        PosPaymentCreateKernel
                            .ComputeNormalizedOrderSha256(
                                state.Order
                            )
                    )
                );
            }
        }
        // Only the state of the final selection leaves the method; null if no entry produced one.
        return selected?.State;
    }

    /// <summary>
    /// Checks a customer-order command against its overlay entry and returns its single bootstrap,
    /// floor-v3 and customer-read pins. The expected payload kind depends on which of the four
    /// customer command types the entry has.
    /// </summary>
    private static void RequireVerifiedCurrentOrderCustomerFloorPins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        out HybridEdgeCommandDispatchBundlePinV2 bootstrapPin,
        out HybridEdgeCommandDispatchBundlePinV2 floorPin,
        out HybridEdgeCommandDispatchBundlePinV2 customerPin) {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        bootstrapPin = null!;
        floorPin = null!;
        customerPin = null!;
        // Only the four customer command types are accepted, the same set the customer floor-base
        // reader filters on.
        if (entry.CommandType is not
            ("order.customer-bound" or
                "order.customer-rebound" or
                "order.customer-account-transferred" or
                "order.customer-account-transfer-reversed")) {
            throw InvalidCurrentLocalOverlay();
        }
        HybridEdgePosCommandDescriptorV2 descriptor;   try {
            descriptor = HybridEdgePosCommandRegistryV2.Require(
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion
        );
        } catch (ArgumentException ex) {
            throw new InvalidDataException(
                "The protected customer-order command is not registered.", ex
            );
        }
        // Transfer and transfer-reversal each have their own payload kind, while customer-bound
        // and customer-rebound share the default binding kind.
        var expectedPayloadKind = entry.CommandType switch {
            "order.customer-account-transferred" =>
                "pos-order-customer-account-transfer-overlay-v1",
            "order.customer-account-transfer-reversed" =>
                "pos-order-customer-account-transfer-reversal-overlay-v1",
            _ => "pos-order-customer-binding-overlay-v1"
        };
        // The command type must equal the entry's own command type, so for example a
        // customer-bound entry cannot carry a customer-rebound command. The remaining checks
        // follow the same rules as the table and refund checks, including the one-step version
        // rule.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            !string.Equals(
                command.CommandType,
                entry.CommandType,
                StringComparison.Ordinal
            ) ||
            command.BusinessId != businessId ||
            !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) ||
            command.BranchId is not null ||
            !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal
            ) ||
            !string.Equals(
                command.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal
            ) ||
            command.ExpectedAggregateVersion !=
                entry.PreviousAggregateVersion ||
            entry.PreviousAggregateVersion <= 0 ||
            entry.PreviousAggregateVersion == long.MaxValue ||
            entry.ResultingAggregateVersion !=
                entry.PreviousAggregateVersion + 1 ||
            !string.Equals(
                command.OperationId,
                entry.OperationId,
                StringComparison.Ordinal
            ) ||
            entry.PayloadKind != expectedPayloadKind ||
            !descriptor.RequiresExpectedAggregateVersion ||
            !descriptor.OfflineAdmissionEnabled ||
            !HasExactPayloadResolvedBundlePinSet(command, descriptor)) {
            throw InvalidCurrentLocalOverlay();
        }
        var bootstrapPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-bootstrap-v1",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        var floorPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        // The customer-read bundle is the third required pin. It is counted with Take(2) like the
        // others so that duplicates are caught.
        var customerPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-customer-read-v1",
                StringComparison.Ordinal
            ))
            .Take(2)
            .ToArray();
        // Any of the three pin types being absent or duplicated rejects the command.
        if (bootstrapPins.Length != 1 ||
            floorPins.Length != 1 ||
            customerPins.Length != 1) {
            throw InvalidCurrentLocalOverlay();
        }
        bootstrapPin = bootstrapPins[0];
        floorPin = floorPins[0];
        customerPin = customerPins[0];
    }

    /// <summary>
    /// Instance counterpart for manual and cash payment-created entries, using this reader's own
    /// store, cache store and bundle verifier. Returns null when either the cache store or the
    /// verifier is missing, or when no entry yields a state.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?>
        ReadVerifiedCurrentPaymentFloorBaseAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            CancellationToken cancellationToken) {
        if (_cacheStore is null || _bundleVerifier is null) {
            return null;
        }
        VerifiedCurrentProtectedFloorBase? selected = null;
        // Visited in the same LocalSequence-then-OperationId order as the customer path, so the
        // candidate selection is repeatable.
        foreach (var entry in aggregateEntries.Where(static entry =>
                entry.CommandType is
                    "payment.manual-created" or
                    "payment.cash-created").OrderBy(static entry =>
                        entry.LocalSequence).ThenBy(
                    static entry => entry.OperationId,
                    StringComparer.Ordinal
                )) {
            cancellationToken.ThrowIfCancellationRequested();
            var command = await
                _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken
                ).ConfigureAwait(false);
            // Validates the payment command against the entry and yields the floor pin and the
            // payment open-orders pin read below.
            RequireVerifiedCurrentPaymentFloorPins(
                command,
                entry,
                businessId,
                nodeId,
                orderStableSyncId,
                out var commandFloorPin,
                out var paymentOpenOrdersPin
            );
            // Only two generations are read here, floor and payment open-orders, with no bootstrap
            // bundle. Both are disposed with the evidence set when the block ends.
            using (
                HybridEdgeCommandJournalV2ExactGeneration floor =
                        await _cacheStore
                        .ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            command,
                            commandFloorPin,
                            _bundleVerifier,
                            cancellationToken
                        )
                        .ConfigureAwait(false)
            )
            using (
                HybridEdgeCommandJournalV2ExactGeneration
                    paymentOpenOrders =
                        await _cacheStore
                        .ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            command,
                            paymentOpenOrdersPin,
                            _bundleVerifier,
                            cancellationToken
                        )
                        .ConfigureAwait(false)
            )
            using (
                var evidence =
                    new HybridEdgeCommandJournalV2ExactGenerationSet([
                            floor,
                            paymentOpenOrders
                        ])
            ) {
                // A null result from RequireReadSignedBase skips the entry, just as a null state
                // does in the customer path.
                var state =
                    HybridEdgeCurrentPaymentOrderStateResolver.
                    RequireReadSignedBase(command, evidence);
                if (state is null) {
                    continue;
                }
                // Stricter than the customer path: the state's version must equal the entry's
                // previous version exactly, so with previous version 5 only a version-5 state
                // passes.
                if (!string.Equals(
                                state.Order.OrderStableSyncId,
                                orderStableSyncId,
                                StringComparison.Ordinal
                            ) ||
                    state.Order.Version != entry.PreviousAggregateVersion) {
                    throw InvalidCurrentLocalOverlay();
                }
                // The floor generation's canonical payload is parsed again as a v3 floor payload,
                // scoped by the command's business id, user-scope hash and role version. The
                // result feeds the customer financial base and item returns.
                var protectedFloor =
                    DraviLin.Edge.Contracts.Bundles.
                        PosFloorPayloadV3Validator.ParseAndValidate(
                floor.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion
            );
                // The with-expression makes a copy of the state record with those two members
                // replaced. Order is unchanged, so the hash computed below covers the same order
                // that passed the version check.
                state = state with {
                    CustomerFinancialBase =
                        TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                            state.Order,
                            protectedFloor
                        ),
                    ItemReturns =
                        TryCreateVerifiedCurrentOrderItemReturns(
                            state.Order,
                            protectedFloor
                        )
                };
                // Combined with earlier candidates through the same selection helper and
                // normalized order hash as the customer path.
                selected = SelectCurrentProtectedFloorCandidate(
                    selected,
                    new VerifiedCurrentProtectedFloorBase(
                        state,
                        entry.LocalSequence,
                        entry.OperationId,
                        PosPaymentCreateKernel
                            .ComputeNormalizedOrderSha256(
                                state.Order
                            )
                    )
                );
            }
        }
        // Returns the state of the final selection, or null when every entry was skipped.
        return selected?.State;
    }
}
