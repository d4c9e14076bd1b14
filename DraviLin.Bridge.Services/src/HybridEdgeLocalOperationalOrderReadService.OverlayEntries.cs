/*
 * Validates locally recorded order overlay entries and builds read-side views from them. Discount
 * ledger intents (apply, override, reverse) are replayed onto a list of manual discount entries,
 * and each step must be bound to the payload's command hash. Receipt transitions are built from
 * aggregate and discount entries, checked for unique operation ids, receipt ids and local
 * sequences, and sorted; the order-created transition is then picked from that sorted set.
 * Snapshot and note payloads must match an exact JSON property set before they are deserialized
 * and checked against the entry's ids and versions. A failed check throws InvalidDataException or
 * the exception from InvalidOverlay, and the genesis composer turns these into null.
 */
using System.Collections.Immutable;
using System.Data;
using System.Text.Json;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    /// <summary>
    /// Rebuilds the entry at index with all of its values kept, the boolean that a fresh apply
    /// writes as false set to true, and the intent's reversal operation id and command hash added;
    /// the original ApplyCommandSha256 stays last. A missing reversal id or a bad hash throws while
    /// the arguments are evaluated, so the list is left unchanged.
    /// </summary>
    private static void ReplaceReversedManual(
        List<DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1> manuals,
        int index,
        DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1 entry,
        HybridEdgePosOrderDiscountOverlayLedgerV2 intent) =>
        manuals[index] = new DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1(
            entry.SourceOperationId, entry.Amount, entry.DiscountType, entry.PercentValue,
            entry.Reason, entry.AppliedByUserId, entry.AppliedAtUtc, true,
            intent.ReversalSourceOperationId ?? throw new InvalidDataException("The discount reversal intent is incomplete."),
            IsDiscountHistorySha256(intent.CommandSha256) ? intent.CommandSha256 : throw new InvalidDataException("The discount reversal intent is incomplete."),
            entry.ApplyCommandSha256);

    /// <summary>
    /// Replays one ledger intent onto manuals in place; callers replaying several intents depend on
    /// this mutation, because a later reverse can only find an entry that an earlier apply added.
    /// </summary>
    private static void ApplyDiscountHistoryIntent(
        List<DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1> manuals,
        HybridEdgePosOrderDiscountOverlayPayloadV2 payload,
        HybridEdgePosOrderDiscountOverlayLedgerV2 intent)
    {
        // The intent must carry the payload's own command hash, compared ordinally, and both must
        // pass IsDiscountHistorySha256; an intent copied from another command fails here before
        // any lookup.
        if (!IsDiscountHistorySha256(payload.CommandSha256) || !string.Equals(intent.CommandSha256, payload.CommandSha256, StringComparison.Ordinal)
            || !IsDiscountHistorySha256(intent.CommandSha256))
        {
            throw new InvalidDataException("The discount intent is not command-bound.");
        }
        // index and entry are only meaningful when found is true; the switch checks found before
        // using them.
        var found = TryFindManual(manuals, intent.DiscountSourceOperationId, out var index, out var entry);
        switch (intent.Action)
        {
            case "apply":
                // An apply must create the entry whose source id is the payload's own operation
                // id, must not already exist, and must carry no reversal id, so replaying the same
                // apply twice throws.
                if (found || !string.Equals(intent.DiscountSourceOperationId, payload.OperationId, StringComparison.Ordinal)
                    || intent.ReversalSourceOperationId is not null)
                {
                    throw new InvalidDataException("The discount apply intent is not an exact new entry.");
                }
                // The new entry starts unreversed with no reversal id or reversal hash, and the
                // intent hash becomes its apply command hash.
                manuals.Add(new DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1
                    (intent.DiscountSourceOperationId, intent.Amount, intent.DiscountType, intent.PercentValue,
                    intent.Reason, intent.UserId, intent.OccurredAtUtc, false, null, null, intent.CommandSha256));
                break;
            // Override and reverse both end in ReplaceReversedManual. They differ only in that
            // reverse also requires the reversal operation id to equal the payload's operation id;
            // override is not checked against it here.
            case "override":
                // The target must exist, must not be reversed yet, and must have the same discount
                // value, so an entry can be replaced this way only once.
                if (!found || entry is null || entry.IsReversed || !SameDiscountValue(entry, intent))
                {
                    throw new InvalidDataException("The discount override target is not exact.");
                }
                ReplaceReversedManual(manuals, index, entry, intent);
                break;
            case "reverse":
                if (!found || entry is null || entry.IsReversed || !SameDiscountValue(entry, intent)
                    || !string.Equals(intent.ReversalSourceOperationId, payload.OperationId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The discount reverse target is not exact.");
                }
                ReplaceReversedManual(manuals, index, entry, intent);
                break;
            // Actions are matched case-sensitively, so "Apply" or an empty string lands here.
            default:
                throw new InvalidDataException("Unknown discount history intent.");
        }
    }

    /// <summary>
    /// True only when each ledger intent matches exactly one entry with the same source id under
    /// SameExactDiscountIntent. Zero matches or two duplicate entries give false. An empty ledger
    /// gives true because All over no items is true.
    /// </summary>
    private static bool ExistingHistoryMatchesPayload(IReadOnlyList<DraviLin.Edge.Contracts.Bundles.PosDiscountManualEntryV1> manuals, HybridEdgePosOrderDiscountOverlayPayloadV2 payload, bool allowRepricedApply = false) =>
        payload.Ledger.All(intent => manuals.Where(entry => string.Equals(entry.SourceOperationId, intent.DiscountSourceOperationId, StringComparison.Ordinal)
            && SameExactDiscountIntent(entry, intent, allowRepricedApply)).ToArray().Length == 1);

    /// <summary>
    /// Offers a discount history only for orders created locally with no discount and no campaign
    /// history, and only when recomposing the chain reproduces the current order's discount state.
    /// </summary>
    private static HybridEdgeLocalOperationalDiscountHistoryV1? TryComposeLocalGenesisDiscountHistory(
        int businessId,
        string nodeId,
        string aggregateId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        bool allowCanonicalizedDiscountEntries,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> reversalItemAllocationEvidence,
        PosOpenOrderSnapshot currentOrder,
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1>? ownPaymentTransitions = null)
    {
        // The head is the entry with the lowest LocalSequence, whatever order the chain is
        // supplied in; an empty chain returns null.
        var head = chain.OrderBy(static entry => entry.LocalSequence).FirstOrDefault();
        if (head is null || !IsLocalCreateHead(head)) return null;
        try
        {
            var createSnapshot = ParseExactOrderSnapshotEntry(head);
            // An order that already had a discount or campaign history at creation cannot be
            // rebuilt from the local discounts alone.
            if (createSnapshot.DiscountAmount != 0m || createSnapshot.HasCampaignHistory)
                return null;
            // Payment transitions are limited to those with ResultingVersion at or below the
            // current version. For example, with the current order at version 5, a transition
            // resulting in version 6 is left out.
            var composed = HybridEdgeCurrentOrderComposerV1.Compose(null, chain, discounts, businessId, nodeId, aggregateId,
                currentOrder.Version, allowCanonicalizedDiscountEntries, reversalItemAllocationEvidence,
                [.. (ownPaymentTransitions ?? []).Where(row => row.ResultingVersion <= currentOrder.Version)],
                false);
            // A mismatch in either discount amount or campaign flag means local data does not
            // explain the current order, so no history is returned.
            if (composed.Order.DiscountAmount != currentOrder.DiscountAmount
                || composed.Order.HasCampaignHistory != currentOrder.HasCampaignHistory) return null;
            // The discount list is copied into a new array before being handed over, and the
            // history is keyed from the create snapshot's version up to the current version.
            return HybridEdgeLocalOperationalDiscountHistoryComposerV1.TryCompose(
                aggregateId, createSnapshot.Version, [], [.. discounts], currentOrder.Version, chain);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or OverflowException)
        {
            // Only these four exception kinds become null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Merges aggregate and discount entries into one list of receipt transitions. Discount
    /// transitions take the command hash from the bound TransportCommandSha256, not from the
    /// discount payload.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptTransition> CreateTerminalReceiptTransitions(
        HybridEdgeOfflineReadOverlaySetV1 overlays,
        ImmutableDictionary<string, HybridEdgeTrustedReceiptPrefixDiscountBindingV1> discountBindings)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        ArgumentNullException.ThrowIfNull(discountBindings);
        // Together with the per-entry lookup and the later uniqueness check on operation ids,
        // equal counts make bindings and discount entries pair one-to-one, so an extra unused
        // binding is rejected.
        if (discountBindings.Count != overlays.DiscountEntries.Length) throw InvalidOverlay();

        var transitions = new List<HybridEdgeLocalOperationalTerminalReceiptTransition>(
            overlays.AggregateEntries.Length + overlays.DiscountEntries.Length);
        foreach (var entry in overlays.AggregateEntries)
        {
            // Both hashes are checked with IsSha256 before the transition is recorded.
            if (!IsSha256(entry.CommandSha256) || !IsSha256(entry.ResultSha256)) throw InvalidOverlay();
            transitions.Add(new HybridEdgeLocalOperationalTerminalReceiptTransition(
                entry.OperationId, entry.ReceiptId, entry.LocalSequence, entry.CommandType,
                entry.CommandSha256, entry.ResultSha256, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion));
        }
        foreach (var entry in overlays.DiscountEntries)
        {
            // Each discount entry needs a binding under its payload operation id that matches it
            // field by field, plus valid transport command and result hashes.
            if (!discountBindings.TryGetValue(entry.Payload.OperationId, out var binding)
                || !MatchesExactDiscountReceiptSource(entry, binding) || !IsSha256(binding.TransportCommandSha256)
                || !IsSha256(entry.Payload.ResultSha256)) throw InvalidOverlay();
            transitions.Add(new HybridEdgeLocalOperationalTerminalReceiptTransition(
                entry.Payload.OperationId, entry.ReceiptId, entry.LocalSequence,
                entry.Payload.CommandType, binding.TransportCommandSha256, entry.Payload.ResultSha256,
                entry.Payload.PreviousOrderVersion, entry.Payload.ResultingOrderVersion));
        }

        // Uniqueness is checked across the combined list. An aggregate entry and a discount entry
        // that both use LocalSequence 7 throw here, as do two entries that share a receipt id.
        if (transitions.Select(static transition => transition.OperationId)
                .Distinct(StringComparer.Ordinal).Count() != transitions.Count
            || transitions.Select(static transition => transition.ReceiptId)
                .Distinct(StringComparer.Ordinal).Count() != transitions.Count
            || transitions.Select(static transition => transition.LocalSequence)
                .Distinct().Count() != transitions.Count)
        {
            throw InvalidOverlay();
        }
        // Because local sequences are already unique, the sequence alone sets the order and the
        // operation-id tiebreak never decides anything.
        return [.. transitions.OrderBy(static transition => transition.LocalSequence)
            .ThenBy(static transition => transition.OperationId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Finds the single local create head, checks it against the command binding, and returns its
    /// transition with the command's creation time.
    /// </summary>
    private static HybridEdgeLocalOperationalTerminalReceiptOrderCreated CreateTerminalReceiptOrderCreated(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        HybridEdgeTrustedReceiptPrefixCommandBindingV1 command,
        ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptTransition> transitions)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(command);
        // Zero heads or two heads both throw, so the aggregate list must contain exactly one
        // order-created entry.
        var candidates = aggregateEntries.Where(IsLocalCreateHead).ToArray();
        // CreatedAtUtc must be set and carry a zero offset. A value with a +02:00 offset throws
        // even if it names the same instant.
        if (candidates.Length != 1 || !MatchesExactTrustedCommand(command, candidates[0])
            || command.CreatedAtUtc == default || command.CreatedAtUtc.Offset != TimeSpan.Zero)
        {
            throw InvalidOverlay();
        }
        // The head's transition must already be in transitions, so this must run after
        // CreateTerminalReceiptTransitions.
        return new HybridEdgeLocalOperationalTerminalReceiptOrderCreated(
            RequireTerminalReceiptTransition(transitions, candidates[0]), command.CreatedAtUtc);
    }

    /// <summary>
    /// Every identifying field of the stored discount entry must equal the binding, including
    /// transport state, overlay state and both order versions; hashes are compared through
    /// FixedSha.
    /// </summary>
    private static bool MatchesExactDiscountReceiptSource(
        HybridEdgePosOrderDiscountStoredOverlayV2 entry,
        HybridEdgeTrustedReceiptPrefixDiscountBindingV1 binding) =>
        string.Equals(binding.OperationId, entry.Payload.OperationId, StringComparison.Ordinal)
        && string.Equals(binding.ReceiptId, entry.ReceiptId, StringComparison.Ordinal)
        && binding.LocalSequence == entry.LocalSequence
        && string.Equals(binding.TransportState, entry.TransportState, StringComparison.Ordinal)
        && binding.OverlayState == entry.State
        && string.Equals(binding.CommandType, entry.Payload.CommandType, StringComparison.Ordinal)
        && binding.BusinessId == entry.BusinessId
        && string.Equals(binding.NodeId, entry.NodeId, StringComparison.Ordinal)
        && string.Equals(binding.OrderStableSyncId, entry.Payload.OrderStableSyncId, StringComparison.Ordinal)
        && binding.PreviousOrderVersion == entry.Payload.PreviousOrderVersion
        && binding.ResultingOrderVersion == entry.Payload.ResultingOrderVersion
        && FixedSha(binding.KernelResultSha256, entry.Payload.ResultSha256);

    /// <summary>
    /// The command must name no branch, and its expected version must equal the entry's previous
    /// version, which is 0 for a create head.
    /// </summary>
    private static bool MatchesExactTrustedCommand(HybridEdgeTrustedReceiptPrefixCommandBindingV1 command,
        HybridEdgeAggregateOverlayEntryV2 entry)
        => string.Equals(command.OperationId, entry.OperationId, StringComparison.Ordinal)
           && command.BusinessId == entry.BusinessId && command.BranchId is null
           && string.Equals(command.NodeId, entry.NodeId, StringComparison.Ordinal)
           && string.Equals(command.AggregateType, entry.AggregateType, StringComparison.Ordinal)
           && string.Equals(command.AggregateId, entry.AggregateId, StringComparison.Ordinal)
           && string.Equals(command.CommandType, entry.CommandType, StringComparison.Ordinal)
           && command.ExpectedAggregateVersion == entry.PreviousAggregateVersion
           && FixedSha(command.TransportCommandSha256, entry.CommandSha256);

    /// <summary>
    /// Looks for the transition that repeats the entry's ids, sequence, command type, hashes and
    /// versions; zero matches and duplicate matches both throw.
    /// </summary>
    private static HybridEdgeLocalOperationalTerminalReceiptTransition RequireTerminalReceiptTransition(
        ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptTransition> transitions,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var matches = transitions.Where(transition =>
            string.Equals(transition.OperationId, entry.OperationId, StringComparison.Ordinal)
            && string.Equals(transition.ReceiptId, entry.ReceiptId, StringComparison.Ordinal)
            && transition.LocalSequence == entry.LocalSequence
            && string.Equals(transition.CommandType, entry.CommandType, StringComparison.Ordinal)
            && FixedSha(transition.CommandSha256, entry.CommandSha256)
            && FixedSha(transition.ResultSha256, entry.ResultSha256)
            && transition.PreviousAggregateVersion == entry.PreviousAggregateVersion
            && transition.ResultingAggregateVersion == entry.ResultingAggregateVersion).ToArray();
        if (matches.Length != 1) throw InvalidOverlay();
        return matches[0];
    }

    /// <summary>
    /// Matches the three payment command types exactly and case-sensitively.
    /// </summary>
    private static bool IsReceiptPrintPaymentTransition(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.CommandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed";

    /// <summary>
    /// A create head moves the aggregate from version 0 to 1 with an open-order snapshot payload;
    /// any other command type, payload kind or version pair is not a head.
    /// </summary>
    internal static bool IsLocalCreateHead(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.CommandType == "order.created" && entry.PayloadKind == "pos-open-order-snapshot-v1"
           && entry.PreviousAggregateVersion == 0 && entry.ResultingAggregateVersion == 1;
    /// <summary>
    /// Every provenance built here carries the origin label "local-operational".
    /// </summary>
    internal static HybridEdgeLocalOperationalOrderProvenance ToProvenance(HybridEdgeAggregateOverlayEntryV2 entry) =>
        new(entry.OperationId, entry.ReceiptId, entry.LocalSequence, entry.PayloadKind, entry.PayloadSha256,
            entry.CommandSha256, entry.ResultSha256, entry.TransportState, "local-operational");
    /// <summary>
    /// The discount provenance uses a fixed payload kind string rather than reading one from the
    /// entry, and takes its command and result hashes from the payload.
    /// </summary>
    internal static HybridEdgeLocalOperationalOrderProvenance ToProvenance(HybridEdgePosOrderDiscountStoredOverlayV2 entry) =>
        new(entry.Payload.OperationId, entry.ReceiptId, entry.LocalSequence, "pos-order-discount-state-v2", entry.PayloadSha256,
            entry.Payload.CommandSha256, entry.Payload.ResultSha256, entry.TransportState, "local-operational");
    /// <summary>
    /// Throws when the parsed payload has no order snapshot, for example when the entry carries a
    /// note instead.
    /// </summary>
    internal static PosOpenOrderSnapshot ParseExactOrderSnapshotEntry(HybridEdgeAggregateOverlayEntryV2 entry) =>
        ParsePayload(entry).Snapshot ?? throw InvalidOverlay();
    internal static HybridEdgeLocalOperationalOrderNoteSnapshot ParseExactOrderNoteEntry(HybridEdgeAggregateOverlayEntryV2 entry) =>
        ParsePayload(entry).Note ?? throw InvalidOverlay();

    /// <summary>
    /// The root must be a JSON object whose business id, versions, ids, projection kind and hashes
    /// all equal the entry's values; a single mismatch throws.
    /// </summary>
    private static void RequireRootBinding(JsonElement root, HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (root.ValueKind != JsonValueKind.Object || RequiredInt32(root, "businessId") != entry.BusinessId
            || RequiredInt64(root, "previousAggregateVersion") != entry.PreviousAggregateVersion
            || RequiredInt64(root, "resultingAggregateVersion") != entry.ResultingAggregateVersion
            || !Matches(root, "aggregateId", entry.AggregateId) || !Matches(root, "aggregateType", entry.AggregateType)
            || !Matches(root, "nodeId", entry.NodeId) || !Matches(root, "operationId", entry.OperationId)
            || !Matches(root, "projectionKind", entry.PayloadKind) || !Matches(root, "commandSha256", entry.CommandSha256)
            || !Matches(root, "resultSha256", entry.ResultSha256)) throw InvalidOverlay();
    }

    /// <summary>
    /// Checks property sets at every level before deserializing, so only the expected fields can
    /// reach the deserializer, then checks the result against the entry.
    /// </summary>
    private static PosOpenOrderSnapshot ParseOrderSnapshot(JsonElement root, HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // campaignRepricing joins the expected root properties only when the command type is a
        // repricing type.
        RequireExactObject(root, root.TryGetProperty("campaignRepricing", out _)
            && HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType)
                ? [.. RootWithSnapshotProperties, "campaignRepricing"] : RootWithSnapshotProperties);
        var snapshot = root.GetProperty("snapshot");
        RequireExactObject(snapshot, OrderSnapshotProperties);
        var items = snapshot.GetProperty("items");
        if (items.ValueKind != JsonValueKind.Array) throw InvalidOverlay();
        foreach (var item in items.EnumerateArray())
        {
            // These defaults exist only because the out arguments need a variable; they are read
            // only when the matching flag is true.
            JsonElement complimentary = default;
            JsonElement taxPercentage = default;
            var hasComplimentary = item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("complimentary", out complimentary);
            var hasPersistedTax = item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("taxPercentage", out taxPercentage);
            // Builds each item's expected property list: complimentary and taxPercentage when
            // present, isHeld when present, and firedAtUtc only beside isHeld and only when it is
            // a JSON string.
            string[] itemPropertyNames = hasComplimentary
                ? [.. OrderItemProperties, "complimentary"] : OrderItemProperties;
            if (hasPersistedTax) itemPropertyNames = [.. itemPropertyNames, "taxPercentage"];
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("isHeld", out var isHeld))
            {
                // isHeld may only appear as true, so a false value must be left out rather than
                // written.
                if (isHeld.ValueKind != JsonValueKind.True) throw InvalidOverlay();
                itemPropertyNames = item.TryGetProperty("firedAtUtc", out var firedAt) && firedAt.ValueKind == JsonValueKind.String
                    ? [.. itemPropertyNames, "isHeld", "firedAtUtc"] : [.. itemPropertyNames, "isHeld"];
            }
            RequireExactObject(item, itemPropertyNames);
            RequireExactOptions(item.GetProperty("selectedOptions"));
            if (hasComplimentary)
            {
                RequireExactObject(complimentary, ComplimentaryProperties);
                RequireExactOptions(complimentary.GetProperty("selectedOptions"));
            }
            // Tax must be a JSON number from 0 to 100 with at most two decimal places. 12.5
            // passes; 12.345 rounds to 12.34, differs from itself and throws; 100.5 throws.
            if (hasPersistedTax && (taxPercentage.ValueKind != JsonValueKind.Number
                || taxPercentage.GetDecimal() is < 0m or > 100m
                || decimal.Round(taxPercentage.GetDecimal(), 2) != taxPercentage.GetDecimal()))
                throw InvalidOverlay();
        }
        var parsed = JsonSerializer.Deserialize<PosOpenOrderSnapshot>(snapshot, JsonOptions) ?? throw InvalidOverlay();
        // The snapshot must belong to this aggregate at the entry's resulting version, have a
        // SHA-256 hash, length-bounded text fields, an initialized item list and a valid menu
        // identity on every item.
        if (!string.Equals(parsed.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
            || parsed.Version != entry.ResultingAggregateVersion || !IsSha256(parsed.SnapshotHash)
            || !IsBounded(parsed.OrderType, 64) || !IsBounded(parsed.Status, 64) || !IsBounded(parsed.CurrencyCode, 8)
            || parsed.Items.IsDefault || parsed.Items.Any(item => !HasExactMenuItemIdentity(item))) throw InvalidOverlay();
        return parsed;
    }

    /// <summary>
    /// Each selected option must be an object with exactly the option property set; a non-array
    /// throws.
    /// </summary>
    private static void RequireExactOptions(JsonElement options)
    {
        if (options.ValueKind != JsonValueKind.Array) throw InvalidOverlay();
        foreach (var option in options.EnumerateArray()) RequireExactObject(option, SelectedOptionProperties);
    }

    /// <summary>
    /// Accepts four item shapes: a menu component, a menu header, a standalone product, or a legacy
    /// item with every menu field null. An item with a product id and MenuInstance 3 but no menu id
    /// fits none and fails.
    /// </summary>
    private static bool HasExactMenuItemIdentity(PosOpenOrderItemSnapshot item)
    {
        var groupNameIsValid = item.MenuChoiceGroupName is { Length: > 0 };
        // A component needs menu and product ids, a canonical GUID, an index from 1 to 10000, an
        // instance from 1 to 1,000,000, and either "Included" with no group name or "Choice" with
        // a non-empty one.
        var tripleIsValid = item.MenuStableSyncId is not null && item.ProductStableSyncId is not null
            && IsCanonicalGuid(item.MenuItemSyncId)
            && item.MenuItemInstanceIndex is > 0 and <= 10000
            && item.MenuInstance is > 0 and <= 1_000_000
            && item.MenuItemSelectionType switch
            {
                "Included" => item.MenuChoiceGroupName is null,
                "Choice" => groupNameIsValid,
                _ => false
            };
        var menuHeaderIsValid = item.MenuStableSyncId is not null && item.ProductStableSyncId is null
            && item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null
            && item.MenuInstance is > 0 and <= 1_000_000
            && item.MenuItemSelectionType is null && item.MenuChoiceGroupName is null;
        var standaloneIsValid = item.ProductStableSyncId is not null
            && item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null
            && item.MenuStableSyncId is null && item.MenuInstance is null
            && item.MenuItemSelectionType is null && item.MenuChoiceGroupName is null;
        var legacyIsValid = item.MenuStableSyncId is null && item.ProductStableSyncId is null
            && item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null
            && item.MenuInstance is null && item.MenuItemSelectionType is null
            && item.MenuChoiceGroupName is null;
        return tripleIsValid || menuHeaderIsValid || standaloneIsValid || legacyIsValid;
    }

    /// <summary>
    /// Uses the same root property set as a snapshot, then checks that the note belongs to this
    /// aggregate at the resulting version and that its text is canonical per PosNoteTextV1.
    /// </summary>
    private static HybridEdgeLocalOperationalOrderNoteSnapshot ParseOrderNote(JsonElement root, HybridEdgeAggregateOverlayEntryV2 entry)
    {
        RequireExactObject(root, RootWithSnapshotProperties);
        var snapshotElement = root.GetProperty("snapshot");
        RequireExactObject(snapshotElement, OrderNoteProperties);
        var snapshot = JsonSerializer.Deserialize<HybridEdgeLocalOperationalOrderNoteSnapshot>(
            snapshotElement, JsonOptions) ?? throw InvalidOverlay();
        if (!string.Equals(snapshot.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
            || snapshot.Version != entry.ResultingAggregateVersion || !PosNoteTextV1.IsCanonical(snapshot.Notes))
            throw InvalidOverlay();
        return snapshot;
    }

}
