/*
 * Validates caller-supplied input collections for the offline read projection and freezes them
 * into immutable snapshots, throwing InvalidDataException through InvalidOverlay on the first rule
 * an entry breaks. The snapshot methods check bundle type, count limits, canonical GUID and
 * lowercase SHA-256 text, bounded strings and duplicate identities, all through the shared static
 * helpers further down. Later steps read those snapshots: the floor step matches overlay entries
 * against out-of-scope financial evidence, the customer steps write create dependencies into
 * cached JSON response bodies, and lineage records are appended for seeded local customers.
 * SnapshotLocalCustomerCreateProvenances reads _localCustomerContacts, so contacts must be
 * snapshotted before provenances.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Any bundle may pass an empty list, but a non-floor bundle with even one entry throws.
    /// Entries are keyed by OperationId with ordinal comparison, and TryAdd failing on a repeated
    /// id makes duplicates fatal instead of last-wins.
    /// </summary>
    private ImmutableDictionary<string, HybridEdgeFloorOutOfScopeFinancialEvidenceV1>
        SnapshotFloorOutOfScopeFinancialEvidence(IReadOnlyList<HybridEdgeFloorOutOfScopeFinancialEvidenceV1> values)
    {
        // This evidence is non-authoritative overlay detail. Only the single
        // session-owned current-operation floor may consume it; it is minted as
        // independent evidence and fails before any other-bundle snapshot can
        // consult or retain it.
        if (_bundleType != FloorBundle && values.Count != 0) throw InvalidOverlay();
        var result = ImmutableDictionary.CreateBuilder<string,
            HybridEdgeFloorOutOfScopeFinancialEvidenceV1>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // Each entry must be a single order version step, so PreviousOrderVersion 7 requires
            // ResultingOrderVersion 8. Rejecting long.MaxValue before the +1 comparison keeps that
            // addition from overflowing.
            if (value is null || !IsCanonicalGuid(value.OperationId) ||
                !IsBounded(value.ReceiptId, 128) ||
                value.LocalSequence <= 0 ||
                value.CommandType is not ("payment.manual-created" or
                    "payment.cash-created" or "payment.reversed" or
                    "payment.refunded" or "order.refunded") ||
                !IsSha256(value.CommandSha256) || !IsSha256(value.ResultSha256) ||
                !IsSha256(value.PayloadSha256) ||
                !IsCanonicalGuid(value.OrderStableSyncId) ||
                value.PreviousOrderVersion <= 0 ||
                value.PreviousOrderVersion == long.MaxValue ||
                value.ResultingOrderVersion != value.PreviousOrderVersion + 1 ||
                value.TransportState is not ("pending" or "dispatching" or "ack_uncertain") ||
                !result.TryAdd(value.OperationId, value))
            {
                // One bad entry rejects the whole list, so no partial evidence dictionary is ever
                // returned.
                throw InvalidOverlay();
            }
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Returns true only for a floor bundle when evidence exists under the entry's OperationId and
    /// every signed field matches it exactly. Hashes go through FixedSha, and the order id and
    /// versions must equal the evidence's OrderStableSyncId and version pair.
    /// </summary>
    private bool OmitVerifiedOutOfScopeFloorFinancialEntry(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // The same-Order parent workflow row is retained authority. The
        // preserved financial receipt deliberately remains out of the compact
        // current-operation overlay; this deterministic OperationId join is
        // non-authoritative only when every signed field matches.
        if (_bundleType != FloorBundle ||
            !_floorOutOfScopeFinancialEvidence.TryGetValue(
                entry.OperationId,
                out var evidence) ||
            entry.AggregateType != "order" ||
            entry.TransportState is not ("pending" or "dispatching" or "ack_uncertain") ||
            !string.Equals(entry.OperationId, evidence.OperationId, StringComparison.Ordinal) ||
            !string.Equals(entry.ReceiptId, evidence.ReceiptId, StringComparison.Ordinal) ||
            entry.LocalSequence != evidence.LocalSequence ||
            !string.Equals(entry.CommandType, evidence.CommandType, StringComparison.Ordinal) ||
            !FixedSha(entry.CommandSha256, evidence.CommandSha256) ||
            !FixedSha(entry.ResultSha256, evidence.ResultSha256) ||
            !FixedSha(entry.PayloadSha256, evidence.PayloadSha256) ||
            !string.Equals(
                entry.AggregateId,
                evidence.OrderStableSyncId,
                StringComparison.Ordinal) ||
            entry.PreviousAggregateVersion != evidence.PreviousOrderVersion ||
            entry.ResultingAggregateVersion != evidence.ResultingOrderVersion ||
            !string.Equals(entry.TransportState, evidence.TransportState, StringComparison.Ordinal))
        {
            // Any mismatch leaves the entry for normal overlay handling rather than throwing.
            return false;
        }

        // Keep this behind the closed financial overlay contract. No independent
        // Order state, lifecycle, workflow, permission, payment, adjacency,
        // customer or integration authority is minted from the evidence.
        var aggregateKey = new AggregateKey("order", entry.AggregateId);
        // Even with matching evidence, the entry is kept when the order is already known through
        // Versions, the board, or the retained operational orders, so an order with real state is
        // never hidden.
        if (Versions.ContainsKey(aggregateKey) ||
            FindBoardOrder(entry.AggregateId) is not null ||
            _retainedCurrentOperationalOrders.Any(retained =>
                string.Equals(
                    retained.State.Order.OrderStableSyncId,
                    entry.AggregateId,
                    StringComparison.Ordinal)))
        {
            return false;
        }

        // This flag is the only side effect, and it is set only on the true path, so callers can
        // tell that at least one current operation was left out of the floor.
        _currentOperationOmittedFromFloor = true;
        return true;
    }

    /// <summary>
    /// The result is sorted by OrderStableSyncId so it does not depend on input order. The method
    /// allows at most 1024 heads, allows any heads only for the floor bundle, and requires each
    /// version to lie strictly between 0 and long.MaxValue.
    /// </summary>
    private ImmutableArray<PosOpenOrderSnapshot> SnapshotDurableLocalCurrentFloorHeads(
        IReadOnlyList<PosOpenOrderSnapshot> values)
    {
        // The caller has already copied the domain-owned durable winners. This
        // boundary independently revalidates bounds and precise identity before
        // storing any floor evidence.
        if (values.Count > 1024 ||
            (_bundleType != FloorBundle && values.Count != 0))
        {
            throw InvalidOverlay();
        }

        // DISTINCT and ordering are semantic, not SQL/client artifacts: sort by
        // the stable UUID and reject every duplicate winner.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = ImmutableArray.CreateBuilder<PosOpenOrderSnapshot>(values.Count);
        // Null items sort under an empty key so OrderBy itself does not fail, and the loop then
        // rejects them.
        foreach (var value in values.OrderBy(
                     item => item?.OrderStableSyncId ?? string.Empty,
                     StringComparer.Ordinal))
        {
            if (value is null || !IsCanonicalGuid(value.OrderStableSyncId) ||
                value.Version <= 0 || value.Version == long.MaxValue ||
                !seen.Add(value.OrderStableSyncId))
            {
                // A second head with the same stable id fails seen.Add and throws, so each order
                // contributes at most one winner.
                throw InvalidOverlay();
            }

            result.Add(value);
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Applies the same 1024 cap and floor-only rule as the durable heads, sorts by
    /// CanonicalOrderId, and checks each order's identity, provenance and folded-tail lineage
    /// before keeping it.
    /// </summary>
    private ImmutableArray<HybridEdgeRetainedCurrentOperationalOrderV1>
        SnapshotRetainedCurrentOperationalOrders(
            IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1> values)
    {
        if (values.Count > 1024 ||
            (_bundleType != FloorBundle && values.Count != 0))
        {
            throw InvalidOverlay();
        }

        // Duplicate Order numeric or stable identity is fatal. Ordering is the
        // immutable canonical id only and never mtime storage order.
        var ids = new HashSet<int>();
        var stableIds = new HashSet<string>(StringComparer.Ordinal);
        var result = ImmutableArray.CreateBuilder<HybridEdgeRetainedCurrentOperationalOrderV1>(
            values.Count);
        foreach (var value in values.OrderBy(value => value.CanonicalOrderId))
        {
            // The null-conditional reads let the single condition below reject a missing value,
            // state, provenance or local record without a separate check for each.
            var state = value?.State;
            var provenance = value?.LocalProvenance;
            var local = provenance?.LocalOperational;
            // Both the numeric and the stable order id must be unique across the list. The
            // provenance version may trail the order but never exceed it, so order version 5
            // accepts provenance 4 or 5 and rejects 6.
            if (value is null || state is null || provenance is null ||
                local is null ||
                value.CanonicalOrderId <= 0 || !ids.Add(value.CanonicalOrderId) ||
                !IsCanonicalGuid(state.Order.OrderStableSyncId) ||
                !stableIds.Add(state.Order.OrderStableSyncId) ||
                state.Order.Version <= 0 || provenance.ResultingAggregateVersion <= 0 ||
                provenance.ResultingAggregateVersion > state.Order.Version ||
                !IsCanonicalGuid(local.OperationId) ||
                !IsBounded(local.ReceiptId, 128) ||
                local.LocalSequence <= 0 || !IsBounded(local.PayloadKind, 128) ||
                !IsSha256(local.PayloadSha256) || !IsSha256(local.CommandSha256) ||
                !IsSha256(local.ResultSha256) ||
                local.TransportState is not ("pending" or "dispatching" or "ack_uncertain" or "acked") ||
                local.Authority != "local-operational")
            {
                throw InvalidOverlay();
            }

            // FoldedTailOperationIds must equal the lineage ids sorted ordinally, so lineage [b,
            // a] requires ids [a, b]. A default array in any of the three collections is rejected
            // first, because a default ImmutableArray cannot be enumerated.
            if (value.FoldedTailOperationIds.IsDefault ||
                value.FoldedTailLineage.IsDefault ||
                value.WorkflowEvidence.IsDefault ||
                value.FoldedTailOperationIds.Length != value.FoldedTailLineage.Length ||
                !value.FoldedTailOperationIds.SequenceEqual(
                    value.FoldedTailLineage.Select(lineage => lineage.OperationId)
                        .OrderBy(operationId => operationId, StringComparer.Ordinal),
                    StringComparer.Ordinal) ||
                value.FoldedTailLineage.Any(lineage =>
                    lineage is null ||
                    !IsCanonicalGuid(lineage.OperationId) ||
                    !IsBounded(lineage.ReceiptId, 128) ||
                    lineage.LocalSequence <= 0 || !IsBounded(lineage.CommandType, 128) ||
                    !IsSha256(lineage.CommandSha256) || !IsSha256(lineage.ResultSha256) ||
                    lineage.TransportState is not ("pending" or "dispatching" or
                        "ack_uncertain" or "acked") ||
                    lineage.ProjectionDisposition != "applied" ||
                    lineage.Claims.IsDefaultOrEmpty || lineage.Claims.Any(claim =>
                        claim is null || claim.AggregateType != "order" ||
                        !IsCanonicalGuid(claim.AggregateId) ||
                        claim.PreviousAggregateVersion < 0 ||
                        claim.ResultingAggregateVersion <= claim.PreviousAggregateVersion ||
                        !IsBounded(claim.PayloadKind, 128) ||
                        !IsSha256(claim.PayloadSha256))) ||
                value.WorkflowEvidence.Any(evidence =>
                    evidence is null || !IsCanonicalGuid(evidence.OperationId) ||
                    evidence.ResultingOrderVersion <= 0 ||
                    !IsSha256(evidence.KitchenSnapshotSha256) ||
                    evidence.DeliverySnapshotSha256 is not null &&
                    !IsSha256(evidence.DeliverySnapshotSha256) ||
                    evidence.Items.IsDefaultOrEmpty ||
                    evidence.Items.Any(item =>
                        item is null || !IsCanonicalGuid(item.OrderItemStableSyncId) ||
                        item.ResultingItemVersion <= 0 ||
                        item.ResultingPreparationStatus is not ("Pending" or
                            "ReadyForDelivery" or "Delivered"))))
            {
                throw InvalidOverlay();
            }

            result.Add(value);
        }

        return result.ToImmutable();
    }
    /// <summary>
    /// Yields a body only for a cached 200 response whose body is a JSON object. Missing keys,
    /// other statuses and array bodies all give null.
    /// </summary>
    private JsonObject? TryObjectBody(string requestKey)
    {
        return Responses.TryGetValue(requestKey, out var response) &&
               response.Status == 200
            ? response.Body as JsonObject
            : null;
    }

    /// <summary>
    /// A JSON null element maps to a null node. Any other element is re-parsed from its raw text
    /// into a separate mutable node with nesting capped at 64, and deeper input makes the parser
    /// throw.
    /// </summary>
    private static JsonNode? CloneNode(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Null
            ? null
            : JsonNode.Parse(
                  value.GetRawText(),
                  null,
                  new JsonDocumentOptions { MaxDepth = 64 }) ??
              throw InvalidOverlay();
    }

    /// <summary>
    /// Converts a mutable node back into a JsonElement using the shared WebJson serializer options.
    /// </summary>
    private static JsonElement SerializeNode(JsonNode value)
    {
        return JsonSerializer.SerializeToElement(value, WebJson);
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated D form of a non-empty GUID. An uppercase string
    /// parses, but its round-trip text differs, so it is rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string value)
    {
        return Guid.TryParseExact(value, "D", out var guid) &&
               guid != Guid.Empty &&
               string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires non-blank text no longer than maximumLength, with no leading or trailing
    /// whitespace, in NFC form and without control characters. For example, " abc" fails because
    /// Trim changes it.
    /// </summary>
    private static bool IsBounded(string value, int maximumLength)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= maximumLength &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               value.IsNormalized(NormalizationForm.FormC) &&
               value.All(character => !char.IsControl(character));
    }

    /// <summary>
    /// True when there is no successful kitchen response, or when one exists without a valid
    /// snapshot hash and without rows.
    /// </summary>
    internal static bool LacksKitchenSnapshot(PosScreenReadResponseIndexV1 source)
    {
        var state = ReadKitchenEvidenceState(source);
        return state is KitchenEvidenceState.NoKitchen
            or KitchenEvidenceState.MissingWithoutRows;
    }

    /// <summary>
    /// Picks the first status-200 response under KitchenKey, and a null source counts as no
    /// kitchen. A valid snapshot hash then means Cloud whatever the body holds, and otherwise a
    /// non-empty array body gives MissingWithRows.
    /// </summary>
    internal static KitchenEvidenceState ReadKitchenEvidenceState(
        PosScreenReadResponseIndexV1 source)
    {
        var kitchen = source?.Responses.FirstOrDefault(response =>
            response.Status == 200 &&
            string.Equals(response.RequestKey, KitchenKey, StringComparison.Ordinal));
        if (kitchen is null)
        {
            return KitchenEvidenceState.NoKitchen;
        }

        // Reaching this point needs a non-null kitchen response, which can only come from a
        // non-null source.
        if (IsSha256(source!.KitchenSnapshotSha256))
        {
            return KitchenEvidenceState.Cloud;
        }

        return kitchen.Body.ValueKind == JsonValueKind.Array &&
               kitchen.Body.GetArrayLength() > 0
            ? KitchenEvidenceState.MissingWithRows
            : KitchenEvidenceState.MissingWithoutRows;
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters. Uppercase hex and null both fail.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value is { Length: 64 } &&
               value.All(character => character is
                   >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Both strings are validated first, so FromHexString always receives 64 valid hex digits and
    /// returns 32 bytes. A null or malformed side gives false instead of an exception.
    /// </summary>
    private static bool FixedSha(string? left, string right)
    {
        if (!IsSha256(left) || !IsSha256(right))
        {
            return false;
        }

        var leftBytes = Convert.FromHexString(left!);
        var rightBytes = Convert.FromHexString(right);
        try
        {
            // Compares in constant time, so the time taken does not depend on where the digests
            // first differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            // These are transient bytes derived from already-local immutable text.
            // No diagnostic, equality or exception includes either raw form.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(leftBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Every validation failure in the projection shares this one fixed message, and an optional
    /// inner exception can carry the underlying cause.
    /// </summary>
    private static InvalidDataException InvalidOverlay(Exception? inner = null)
    {
        return new InvalidDataException(
            "The offline read-your-writes projection is invalid.",
            inner);
    }

    /// <summary>
    /// Contacts are allowed only for the customer read bundle and capped at MaximumBaseVersions.
    /// Each must be an unsaved revision-1 contact of this business with no notes, UTC timestamps, a
    /// unique stable id and a well-formed create dependency.
    /// </summary>
    ImmutableArray<HybridEdgeLocalCustomerContactV1>
        SnapshotLocalCustomerContacts(
            IReadOnlyList<HybridEdgeLocalCustomerContactV1> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        if (_bundleType != "pos-customer-read-v1" && contacts.Count != 0 ||
            contacts.Count > MaximumBaseVersions)
        {
            throw InvalidOverlay();
        }
        var stableIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var seed in contacts)
        {
            var contact = seed?.Contact;
            // UpdatedAtUtc may be null. Only a present value must have a zero offset.
            if (seed is null || contact is null ||
                contact.Id.HasValue || contact.BusinessId != _businessId ||
                contact.HybridEdgeRevision != 1 || contact.Notes is not null ||
                !IsCanonicalGuid(contact.CustomerStableSyncId) ||
                !stableIds.Add(contact.CustomerStableSyncId) ||
                contact.CreatedAtUtc == default ||
                contact.CreatedAtUtc.Offset != TimeSpan.Zero ||
                contact.UpdatedAtUtc is { } updatedAtUtc &&
                updatedAtUtc.Offset != TimeSpan.Zero ||
                seed.CreateDependency is not { } dependency ||
                !IsCanonicalGuid(dependency.OperationId) ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(dependency.ReceiptId) ||
                !IsSha256(dependency.ResultSha256))
            {
                throw InvalidOverlay();
            }
        }

        // The returned array is a separate immutable copy of the list.
        return ImmutableArray.ToImmutableArray(contacts);
    }

    /// <summary>
    /// Keys are customer stable ids, which EnrichSignedCustomerCreateDependency later looks up by a
    /// response's syncId. No OperationId may appear under two keys.
    /// </summary>
    ImmutableDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>
        SnapshotLocalCustomerCreateDependencies(
            IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>
                dependencies)
    {
        ArgumentNullException.ThrowIfNull(dependencies);
        if (_bundleType != "pos-customer-read-v1" && dependencies.Count != 0 ||
            dependencies.Count > MaximumBaseVersions)
        {
            throw InvalidOverlay();
        }

        var builder = ImmutableDictionary
            .CreateBuilder<string, HybridEdgeLocalCustomerCreateDependencyV1>(
                StringComparer.Ordinal);
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in dependencies)
        {
            if (!IsCanonicalGuid(pair.Key) || pair.Value is not { } dependency ||
                !IsCanonicalGuid(dependency.OperationId) ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(dependency.ReceiptId) ||
                !IsSha256(dependency.ResultSha256) ||
                !operationIds.Add(dependency.OperationId))
            {
                throw InvalidOverlay();
            }

            // Add cannot collide here, because the source dictionary already holds distinct keys.
            builder.Add(pair.Key, dependency);
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Requires exactly as many provenances as snapshotted contacts. With each OperationId used
    /// once and mapped to a contact's create dependency, every contact ends up with exactly one
    /// provenance.
    /// </summary>
    ImmutableArray<HybridEdgeLocalCustomerCreateReadProvenanceV1>
        SnapshotLocalCustomerCreateProvenances(
            IReadOnlyList<HybridEdgeLocalCustomerCreateReadProvenanceV1> provenances)
    {
        ArgumentNullException.ThrowIfNull(provenances);
        if (_bundleType != "pos-customer-read-v1" && provenances.Count != 0 ||
            provenances.Count != _localCustomerContacts.Length)
        {
            throw InvalidOverlay();
        }

        // This lookup fails on its own if two contacts share a create OperationId.
        var contacts = _localCustomerContacts.ToDictionary(
            contact => contact.CreateDependency.OperationId,
            StringComparer.Ordinal);
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in provenances)
        {
            // The provenance result hash must match the contact's dependency hash, compared in
            // constant time, and any of the four transport states is accepted.
            if (value is null || !contacts.TryGetValue(
                    value.OperationId,
                    out var contact) ||
                !operationIds.Add(value.OperationId) ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(value.ReceiptId) ||
                value.LocalSequence <= 0 || !IsSha256(value.CommandSha256) ||
                !IsSha256(value.ResultSha256) ||
                !FixedSha(
                    value.ResultSha256,
                    contact.CreateDependency.ResultSha256) ||
                value.TransportState is not ("pending" or "dispatching" or
                    "ack_uncertain" or "acked"))
            {
                throw InvalidOverlay();
            }

            // The same authoritative local receipt never changes exact identity
            // when its synchronization state advances from pending to acked.
            if (!string.Equals(
                    value.ReceiptId,
                    contact.CreateDependency.ReceiptId,
                    StringComparison.Ordinal))
            {
                throw InvalidOverlay();
            }
        }

        return ImmutableArray.ToImmutableArray(provenances);
    }

    /// <summary>
    /// Does nothing outside the customer read bundle or when no dependencies exist. Otherwise it
    /// edits cached JSON bodies in place: first each customer object in the list response, then
    /// each customer detail response.
    /// </summary>
    private void EnrichSignedCustomerCreateDependencies()
    {
        if (_bundleType != "pos-customer-read-v1" ||
            _localCustomerCreateDependencies.Count == 0)
        {
            return;
        }

        if (TryObjectBody(CustomerListKey) is { } list &&
            list["customers"] is JsonArray customers)
        {
            foreach (var customer in customers.OfType<JsonObject>())
            {
                EnrichSignedCustomerCreateDependency(customer);
            }
        }

        foreach (var response in Responses.Values)
        {
            // Keys with the detail prefix that contain "/transactions?" are skipped, as are bodies
            // that are not JSON objects.
            if (!response.RequestKey.StartsWith(
                    CustomerDetailKeyPrefix,
                    StringComparison.Ordinal) ||
                response.RequestKey.Contains(
                    "/transactions?",
                    StringComparison.Ordinal) ||
                response.Body as JsonObject is not { } customer)
            {
                continue;
            }

            EnrichSignedCustomerCreateDependency(customer);
        }
    }

    /// <summary>
    /// Leaves customers untouched unless they have a positive id, this business id and a syncId
    /// present in the dependency snapshot. An existing dependency object must match according to
    /// CustomerCreateDependencyMatches or the projection throws, so a signed value is never
    /// overwritten.
    /// </summary>
    private void EnrichSignedCustomerCreateDependency(JsonObject customer)
    {
        if (ReadNullableInt32(customer, "id") is not { } customerId ||
            customerId <= 0 ||
            ReadNullableInt32(customer, "businessId") != _businessId ||
            !TryGuid(customer, "syncId", out var stableId) ||
            !_localCustomerCreateDependencies.TryGetValue(
                stableId,
                out var dependency))
        {
            return;
        }

        if (customer["customerCreateDependency"] is JsonObject existing)
        {
            if (!CustomerCreateDependencyMatches(existing, dependency))
            {
                throw InvalidOverlay();
            }

            return;
        }

        // An explicit JSON null is treated as absent and replaced, while any other non-object
        // value, such as a string, is fatal.
        if (customer.ContainsKey("customerCreateDependency") &&
            customer["customerCreateDependency"] is not null)
        {
            throw InvalidOverlay();
        }

        // Only the operation id, receipt id and result hash are written. The command hash and
        // transport state stay in lineage.
        customer["customerCreateDependency"] = new JsonObject
        {
            ["operationId"] = dependency.OperationId,
            ["receiptId"] = dependency.ReceiptId,
            ["resultSha256"] = dependency.ResultSha256
        };
    }

    /// <summary>
    /// Appends one lineage record for each provenance whose OperationId belongs to a contact
    /// actually seeded into the read, in provenance snapshot order. Each record carries the fixed
    /// command type "customer.created", disposition "applied" and no claims.
    /// </summary>
    private void AddLocalCustomerCreateLineage(
        ImmutableArray<HybridEdgeOfflineReadLineageV1>.Builder lineage)
    {
        // Provenance is append-only lineage, not object identity, and is derived
        // only from the seeded local customers.
        if (_bundleType != "pos-customer-read-v1" ||
            _seededLocalCustomerStableIds.Count == 0)
        {
            return;
        }

        // Seeded stable ids are mapped to their create OperationIds, so unseeded contacts add
        // nothing.
        var operationIds = _localCustomerContacts
            .Where(contact => _seededLocalCustomerStableIds.Contains(
                contact.Contact.CustomerStableSyncId))
            .Select(contact => contact.CreateDependency.OperationId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var provenance in _localCustomerCreateProvenances)
        {
            if (operationIds.Contains(provenance.OperationId))
            {
                lineage.Add(new(
                    provenance.OperationId,
                    provenance.ReceiptId,
                    provenance.LocalSequence,
                    "customer.created",
                    provenance.CommandSha256,
                    provenance.ResultSha256,
                    provenance.TransportState,
                    "applied",
                    ImmutableArray<HybridEdgeOfflineReadLineageClaimV1>.Empty));
            }
        }
    }
}
