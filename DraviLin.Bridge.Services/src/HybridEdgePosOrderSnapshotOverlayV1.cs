/*
 * Records the order snapshot that a POS command produced as an overlay write, and wraps that write
 * as a side effect run inside the command journal's Sqlite transaction. CreateWrite and
 * CreateItemMoveTargetWrite check the command against the resulting snapshot, hash the command,
 * and build a canonical JSON payload for the write record. Optional per-item fields and campaign
 * repricing evidence are added to the payload by reparsing and reserializing it, and each byte
 * buffer is zeroed once used. Side effects either build the write at creation or, through
 * ContextBoundSideEffect, build it when applied from the command in the write context. Compose
 * chains two effects so they run in order on the same connection and transaction.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderSnapshotOverlayV1
{
    /// <summary>
    /// Checked against the command's own AggregateType in Validate, and written into both the write
    /// record and the payload.
    /// </summary>
    internal const string AggregateType = "order";
    /// <summary>
    /// Stored both as the record's payload kind and as projectionKind inside the payload, so the
    /// two always match.
    /// </summary>
    internal const string CurrentPayloadKind = "pos-open-order-snapshot-v1";

    /// <summary>
    /// Nothing is validated or hashed here: the command is read from the write context at apply
    /// time, so a bad snapshot or a malformed resultSha256 only throws then, inside the journal
    /// transaction.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        PosOpenOrderSnapshot resultingOrder,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(resultingOrder);
        return new ContextBoundSideEffect(overlayStore, resultingOrder, resultSha256);
    }

    /// <summary>
    /// Builds the write at once, so validation and hashing errors surface here rather than when the
    /// effect is applied; null command or order is rejected by CreateWrite.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot resultingOrder,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        return overlayStore.CreateTransactionalSideEffect(CreateWrite(command, resultingOrder, resultSha256));
    }

    /// <summary>
    /// The previous version comes from the command's ExpectedAggregateVersion and the new one from
    /// the snapshot; for example expected 4 requires a snapshot at version 5, and both numbers land
    /// in the record.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2 CreateWrite(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot resultingOrder,
        string resultSha256,
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(resultingOrder);
        // Validate has already rejected a null expected version, so the Value read in the
        // constructor call cannot see null.
        Validate(command, resultingOrder, resultSha256);
        // Hashed once and used both in the payload and in the record field, so the two copies
        // agree.
        var commandSha256 = command.ComputeCanonicalSha256();
        var payload = CreateCanonicalPayload(
            command,
            resultingOrder,
            commandSha256,
            resultSha256,
            campaignRepricing);
        try
        {
            return new(
                command.OperationId,
                command.BusinessId,
                command.NodeId,
                AggregateType,
                command.AggregateId,
                command.CommandType,
                command.ExpectedAggregateVersion!.Value,
                resultingOrder.Version,
                commandSha256,
                resultSha256,
                CurrentPayloadKind,
                payload);
        }
        finally
        {
            // Runs even if the constructor throws, so the payload buffer is cleared on every path.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// An item move's command addresses the source order; this builds the second write for the
    /// destination order, whose id comes from the snapshot and whose previous version is supplied
    /// by the caller.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2 CreateItemMoveTargetWrite(
        HybridEdgeTypedPosCommandV2 command,
        long previousTargetVersion,
        PosOpenOrderSnapshot resultingTarget,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(resultingTarget);
        // Rejects any other command type, and a target whose id equals the source order's id,
        // since that would describe the source write.
        if (command.CommandType != "order.items-moved" ||
            string.Equals(
                resultingTarget.OrderStableSyncId,
                command.AggregateId,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // Passing the target id and version makes Validate check the target instead of the
        // command's aggregate: previousTargetVersion 7 requires resultingTarget.Version 8.
        Validate(
            command,
            resultingTarget,
            resultSha256,
            resultingTarget.OrderStableSyncId,
            previousTargetVersion);
        var commandSha256 = command.ComputeCanonicalSha256();
        var payload = CreateCanonicalPayload(
            command,
            resultingTarget,
            commandSha256,
            resultSha256,
            aggregateId: resultingTarget.OrderStableSyncId,
            previousAggregateVersion: previousTargetVersion);
        try
        {
            return new(
                command.OperationId,
                command.BusinessId,
                command.NodeId,
                AggregateType,
                resultingTarget.OrderStableSyncId,
                command.CommandType,
                previousTargetVersion,
                resultingTarget.Version,
                commandSha256,
                resultSha256,
                CurrentPayloadKind,
                payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// When first is null, second is returned unchanged; when only second is null, first is
    /// returned; otherwise first runs before second.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect Compose(
        IHybridEdgeCommandJournalV2TransactionalSideEffect? first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect? second) =>
        first is null
            ? second!
            : second is null ? first
            : new CompositeSideEffect(first, second);

    /// <summary>
    /// aggregateId and previousAggregateVersion override the command's values only for the
    /// item-move target write; campaign repricing is passed only by CreateWrite.
    /// </summary>
    private static byte[] CreateCanonicalPayload(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot order,
        string commandSha256,
        string resultSha256,
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null,
        string? aggregateId = null,
        long? previousAggregateVersion = null)
    {
        // Dates use the round-trip "O" format; the result is reparsed below only when extra fields
        // must be added.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            aggregateId = aggregateId ?? command.AggregateId,
            aggregateType = AggregateType,
            businessId = command.BusinessId,
            commandSha256,
            nodeId = command.NodeId,
            operationId = command.OperationId,
            previousAggregateVersion =
                previousAggregateVersion ?? command.ExpectedAggregateVersion,
            projectionKind = CurrentPayloadKind,
            resultSha256,
            resultingAggregateVersion = order.Version,
            snapshot = new
            {
                amountDue = order.AmountDue,
                amountPaid = order.AmountPaid,
                changeAmount = order.ChangeAmount,
                currencyCode = order.CurrencyCode,
                deliveryStatus = order.DeliveryStatus,
                discountAmount = order.DiscountAmount,
                finalAmount = order.FinalAmount,
                hasCampaignHistory = order.HasCampaignHistory,
                hasPaymentHistory = order.HasPaymentHistory,
                hasRefundHistory = order.HasRefundHistory,
                isActuallyDelivered = order.IsActuallyDelivered,
                isDeliveryWorkflowBypassed = order.IsDeliveryWorkflowBypassed,
                isPrePaid = order.IsPrePaid,
                items = order.Items.Select(
                    static item => new
                    {
                        createdAtUtc = item.CreatedAtUtc?.ToString("O"),
                        extraChargePerUnit = item.ExtraChargePerUnit,
                        isPreparationWorkflowBypassed = item.IsPreparationWorkflowBypassed,
                        menuChoiceGroupName = item.MenuChoiceGroupName,
                        menuInstance = item.MenuInstance,
                        menuItemInstanceIndex = item.MenuItemInstanceIndex,
                        menuItemSelectionType = item.MenuItemSelectionType,
                        menuItemSyncId = item.MenuItemSyncId,
                        menuStableSyncId = item.MenuStableSyncId,
                        notes = item.Notes,
                        optionsExtraPerUnit = item.OptionsExtraPerUnit,
                        orderItemStableSyncId = item.OrderItemStableSyncId,
                        preparationStatus = item.PreparationStatus,
                        productName = item.ProductName,
                        productStableSyncId = item.ProductStableSyncId,
                        quantity = item.Quantity,
                        quantityPaid = item.QuantityPaid,
                        selectedOptions = item.SelectedOptions.Select(
                            static option => new
                            {
                                optionGroupName = option.OptionGroupName,
                                optionGroupStableSyncId = option.OptionGroupStableSyncId,
                                optionName = option.OptionName,
                                optionStableSyncId = option.OptionStableSyncId,
                                priceDelta = option.PriceDelta
                            }),
                        status = item.Status,
                        totalPrice = item.TotalPrice,
                        unitPrice = item.UnitPrice,
                        variantName = item.VariantName,
                        variantStableSyncId = item.VariantStableSyncId,
                        version = item.Version
                    }),
                orderStableSyncId = order.OrderStableSyncId,
                orderType = order.OrderType,
                snapshotHash = order.SnapshotHash,
                status = order.Status,
                tableStableSyncId = order.TableStableSyncId,
                taxAmount = order.TaxAmount,
                totalAmount = order.TotalAmount,
                version = order.Version
            }
        });
        try
        {
            // Complimentary, tax percentage and held state are added only when set, so items
            // without them carry no such keys and most snapshots skip the reparse.
            if (order.Items.Any(static item => item.Complimentary is not null ||
                item.TaxPercentage is not null || item.IsHeld))
            {
                JsonObject document = JsonNode.Parse(bytes)!.AsObject();
                JsonArray items = document["snapshot"]!["items"]!.AsArray();
                // Items were serialized from order.Items in order by Select, so itemIndex
                // addresses the same item in both the array and the JSON.
                for (var itemIndex = 0; itemIndex < order.Items.Length; itemIndex++)
                {
                    PosOpenOrderItemComplimentarySnapshot? complimentary =
                        order.Items[itemIndex].Complimentary;
                    if (complimentary is not null)
                    {
                        items[itemIndex]!["complimentary"] =
                            CreateComplimentaryNode(complimentary);
                    }
                    if (order.Items[itemIndex].TaxPercentage is { } taxPercentage)
                    {
                        items[itemIndex]!["taxPercentage"] = taxPercentage;
                    }
                    if (order.Items[itemIndex].IsHeld)
                    {
                        items[itemIndex]!["isHeld"] = true;
                        // Fired time is written only for held items; Validate already rejects a
                        // fired time on an item that is not held.
                        if (order.Items[itemIndex].FiredAtUtc is { } firedAt)
                        {
                            items[itemIndex]!["firedAtUtc"] = firedAt.ToString("O");
                        }
                    }
                }

                // The old buffer is cleared before its reference is replaced, since the finally
                // only sees the last one.
                CryptographicOperations.ZeroMemory(bytes);
                bytes = JsonSerializer.SerializeToUtf8Bytes(document);
            }
            // Repricing evidence is allowed only for command types the evidence class accepts, and
            // is checked against the snapshot and the expected version before being added as a
            // top-level campaignRepricing node.
            if (campaignRepricing is not null)
            {
                if (!HybridEdgePosOrderItemQuantityCampaignEvidenceV2
                        .IsRepricingCommandType(command.CommandType))
                {
                    throw new InvalidDataException(
                        "Only quantity and item-add results can carry campaign repricing.");
                }

                HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ValidateResult(
                    campaignRepricing,
                    order,
                    command.ExpectedAggregateVersion!.Value);
                JsonObject document = JsonNode.Parse(bytes)!.AsObject();
                document["campaignRepricing"] = JsonSerializer.SerializeToNode(
                    campaignRepricing);
                CryptographicOperations.ZeroMemory(bytes);
                bytes = JsonSerializer.SerializeToUtf8Bytes(document);
            }
            return CanonicalJsonV1.CanonicalizeToUtf8(bytes);
        }
        finally
        {
            // Clears whichever intermediate buffer bytes holds last; the returned payload is what
            // CanonicalizeToUtf8 produced.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Uses the same option shape as the main item serialization, so complimentary options read
    /// like regular ones.
    /// </summary>
    private static JsonNode CreateComplimentaryNode(
        PosOpenOrderItemComplimentarySnapshot complimentary) =>
        JsonSerializer.SerializeToNode(new
        {
            extraChargePerUnit = complimentary.ExtraChargePerUnit,
            selectedOptions = complimentary.SelectedOptions.Select(
                static option => new
                {
                    optionGroupName = option.OptionGroupName,
                    optionGroupStableSyncId = option.OptionGroupStableSyncId,
                    optionName = option.OptionName,
                    optionStableSyncId = option.OptionStableSyncId,
                    priceDelta = option.PriceDelta
                }),
            totalPrice = complimentary.TotalPrice,
            unitPrice = complimentary.UnitPrice
        })!;

    /// <summary>
    /// Any failed rule throws the same exception. The snapshot version must be exactly one above
    /// the expected version (4 gives 5), and long.MaxValue is refused because adding one would
    /// overflow. BranchId must be null, and ids must be canonical GUIDs matching the snapshot.
    /// </summary>
    private static void Validate(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot order,
        string resultSha256,
        string? aggregateId = null,
        long? previousAggregateVersion = null)
    {
        if (!string.Equals(command.AggregateType, AggregateType, StringComparison.Ordinal) ||
            !IsSupportedCommandType(command.CommandType) ||
            command.BranchId is not null ||
            (previousAggregateVersion ?? command.ExpectedAggregateVersion) is not { } expectedVersion ||
            expectedVersion < 0 ||
            expectedVersion == long.MaxValue ||
            order.Version != expectedVersion + 1 ||
            !IsCanonicalGuid(aggregateId ?? command.AggregateId) ||
            !string.Equals(
                order.OrderStableSyncId,
                aggregateId ?? command.AggregateId,
                StringComparison.Ordinal) ||
            !IsSha256(resultSha256) ||
            !IsSha256(order.SnapshotHash) ||
            order.Items.IsDefault ||
            order.Items.Any(
                static item =>
                    item is null ||
                    !IsCanonicalGuid(item.OrderItemStableSyncId) ||
                    item.SelectedOptions.IsDefault ||
                    !HasExactMenuItemIdentity(item) ||
                    item.TaxPercentage is < 0 or > 100 ||
                    item.TaxPercentage is { } tax && Math.Round(tax, 2) != tax ||
                    (item.FiredAtUtc is { } fired &&
                     (!item.IsHeld || fired == default || fired.Offset != TimeSpan.Zero)) ||
                    item.Complimentary is { } complimentary &&
                    (complimentary.SelectedOptions.IsDefault ||
                     complimentary.SelectedOptions.Length !=
                         item.SelectedOptions.Length ||
                     item.UnitPrice != 0 || item.TotalPrice != 0 ||
                     item.ExtraChargePerUnit != 0 || item.OptionsExtraPerUnit != 0)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Two shapes are accepted. Without both menu and product ids, all menu-item fields must be
    /// null, and MenuInstance is allowed only with a menu id, from 1 to 1000000.
    /// </summary>
    private static bool HasExactMenuItemIdentity(PosOpenOrderItemSnapshot item)
    {
        if (item.MenuStableSyncId is null ||
            item.ProductStableSyncId is null)
        {
            return item.MenuItemSyncId is null &&
                item.MenuItemInstanceIndex is null &&
                item.MenuItemSelectionType is null &&
                item.MenuChoiceGroupName is null &&
                (item.MenuStableSyncId is null
                    ? item.MenuInstance is null
                    : item.MenuInstance is > 0 and <= 1000000);
        }

        // With both ids set, the item needs a canonical menu-item id, an index from 1 to 10000 and
        // an instance from 1 to 1000000.
        bool hasContainerIdentity =
            IsCanonicalGuid(item.MenuItemSyncId) &&
            item.MenuItemInstanceIndex is > 0 and <= 10000 &&
            item.MenuInstance is > 0 and <= 1000000;
        // "Included" items must have no choice group name and "Choice" items a non-empty one; any
        // other selection type fails.
        return hasContainerIdentity &&
            item.MenuItemSelectionType switch
            {
                "Included" => item.MenuChoiceGroupName is null,
                "Choice" => item.MenuChoiceGroupName is { Length: > 0 },
                _ => false
            };
    }

    /// <summary>
    /// Requires the hyphenated "D" form, rejects the empty GUID, and requires an exact round trip,
    /// so an uppercase GUID parses but still fails because ToString("D") gives lowercase.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out Guid parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase hex or any other length is rejected.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(
            static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Used by Validate as part of the rule set; one accepted type is a payment command even though
    /// the aggregate type is order.
    /// </summary>
    internal static bool IsSupportedCommandType(string value) => value is
        "order.created" or
        "order.item-added" or
        "order.item-quantity-updated" or
        "order.item-options-replaced" or
        "order.menu-amended" or
        "order.item-complimentary" or
        "payment.change-confirmed" or
        "order.items-moved" or
        "order.items-fired" or
        "order.guest-count-set" or
        "order.item-note-updated" or
        "order.campaign-reversed" or
        "order.campaign-applied" or
        "order.status-changed" or
        "order.completed" or
        "order.operations-finalized" or
        "order.item-status-changed";

    /// <summary>
    /// Every failed check throws this one message, so the thrown exception does not say which rule
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The exact order snapshot overlay is unavailable.");

    /// <summary>
    /// Runs the two effects one after the other on the same connection, transaction and context,
    /// timing each for diagnostics.
    /// </summary>
    private sealed class CompositeSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private IHybridEdgeCommandJournalV2TransactionalSideEffect first = first;
        private IHybridEdgeCommandJournalV2TransactionalSideEffect second = second;
        /// <summary>
        /// Passed by reference to ShouldLog, which decides whether to log; being static, it is
        /// shared by every composite instance.
        /// </summary>
        private static long _nextTimingLogAt;

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            long started = HybridEdgeReadDiagnostics.Start();
            await first.ApplyAsync(
                    connection,
                    transaction,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
            // Taken right after the first effect; the second effect's time is logged as the total
            // elapsed time minus this value.
            double firstMs = HybridEdgeReadDiagnostics.ElapsedMs(started);
            await second.ApplyAsync(
                    connection,
                    transaction,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
            if (HybridEdgeReadDiagnostics.ShouldLog(
                ref _nextTimingLogAt,
                started))
            {
                // Wrapped in TryWrite and only reached when ShouldLog allows it; thread-pool
                // counts are logged with the timings.
                HybridEdgeReadDiagnostics.TryWrite(() => Serilog.Log.Information(
                    "Hybrid Edge local effects timing. CommandType={CommandType}, LocalSequence={LocalSequence}, First={First}, FirstMs={FirstMs}, Second={Second}, SecondMs={SecondMs}, WorkerThreads={WorkerThreads}, PendingWorkItems={PendingWorkItems}",
                    context.Command.CommandType,
                    context.LocalSequence,
                    first.GetType().Name,
                    firstMs,
                    second.GetType().Name,
                    HybridEdgeReadDiagnostics.ElapsedMs(started) - firstMs,
                    System.Threading.ThreadPool.ThreadCount,
                    System.Threading.ThreadPool.PendingWorkItemCount));
            }
        }
    }

    /// <summary>
    /// Binds the resulting POS order and its exact digest; the command is
    /// taken from the transactional write context when the effect is applied.
    /// </summary>
    private sealed class ContextBoundSideEffect(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        PosOpenOrderSnapshot resultingOrder,
        string resultSha256) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        /// <summary>
        /// Holds the snapshot and digest until apply time; the command is deliberately not stored.
        /// </summary>
        private HybridEdgeAggregateOverlayStoreV2 overlayStore = overlayStore;
        private PosOpenOrderSnapshot resultingOrder = resultingOrder;
        private string resultSha256 = resultSha256;

        /// <summary>
        /// Builds the write from context.Command on each apply, then delegates to a fresh store
        /// side effect on the same connection and transaction, so validation and hashing happen
        /// inside the transaction.
        /// </summary>
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken) =>
            overlayStore.CreateTransactionalSideEffect(
                HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
                    context.Command,
                    resultingOrder,
                    resultSha256)).ApplyAsync(
                connection,
                transaction,
                context,
                cancellationToken);
    }
}
