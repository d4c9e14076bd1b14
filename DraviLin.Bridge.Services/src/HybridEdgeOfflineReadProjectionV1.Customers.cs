/*
 * Overlays local customer operations onto a cached "pos-customer-read-v1" read bundle, whose
 * customer list body and per-customer detail and transactions responses are edited in place.
 * Seeding adds list rows and detail bodies for locally created contacts that the base lacks, and
 * aliasing copies server detail and transactions responses from numeric-id keys to stable-sync-id
 * keys. The update and balance appliers first cross-check an overlay entry against its payload,
 * then find the single list row and detail body via RequireCustomerViews. They then either confirm
 * an already-acknowledged version or advance the version and rewrite both views. New responses are
 * added by replacing _state with a copy whose Responses map contains the extra entry, and
 * inconsistencies surface as the exceptions returned by InvalidOverlay or BaseMismatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// For each local contact whose stable id has no view yet, adds a list row, a detail response
    /// and an empty transactions response, then re-sorts the list and raises totalCount. If some
    /// view for the stable id already exists, at least one such view must carry a positive server
    /// id, otherwise the overlay is rejected.
    /// </summary>
    private void SeedLocalCustomerViews()
    {
        // An early return here leaves _seededLocalCustomerStableIds untouched, whereas a pass
        // through the loop replaces it even when nothing was seeded.
        if (_bundleType != "pos-customer-read-v1" ||
            _localCustomerContacts.IsDefaultOrEmpty)
        {
            return;
        }

        var summary = RequireObjectBody(CustomerListKey);
        var customers = RequireArray(summary, "customers");
        var seeded = 0;
        var seededStableIds = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
        foreach (var local in _localCustomerContacts)
        {
            var stableId = local.Contact.CustomerStableSyncId;
            // A contact already represented in the list or in a detail body is skipped rather than
            // duplicated.
            if (HasAnyCustomerView(stableId))
            {
                if (!HasPositiveCustomerView(stableId))
                {
                    throw InvalidOverlay();
                }

                continue;
            }

            var view = BuildLocalCustomerView(local);
            // The list row is a deep clone, so the list row and the detail body are separate nodes
            // and ProjectCustomerUpdate can write each one independently.
            customers.Add(view.DeepClone());
            // AddGeneratedCustomerResponse throws if either key already exists, so both keys for
            // this stable id must be absent before seeding.
            AddGeneratedCustomerResponse(CustomerDetailRequestKey(stableId), view);
            AddGeneratedCustomerResponse(
                CustomerTransactionsRequestKey(stableId),
                new JsonArray());
            // Version 1 matches the hybridEdgeRevision of 1 written by BuildLocalCustomerView.
            RegisterVersion("customer", stableId, 1);
            seededStableIds.Add(stableId);
            seeded++;
        }

        _seededLocalCustomerStableIds = seededStableIds.ToImmutable();

        // With nothing seeded, the list order and totalCount stay exactly as the base delivered
        // them.
        if (seeded == 0)
        {
            return;
        }

        // Name ties are broken by ordinal syncId, which gives a deterministic order. With the
        // case-insensitive name comparison, "alice" sorts before "Bob" although ordinal order
        // would put "Bob" first.
        var sorted = customers
            .Select(RequireObject)
            .OrderBy(
                static customer => StringValue(customer, "name"),
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(
                static customer => StringValue(customer, "syncId"),
                StringComparer.Ordinal)
            .ToArray();
        // Each sorted node still has the old array as its parent, and a JsonNode can have only one
        // parent, so a new array is filled with clones.
        var replacement = new JsonArray();
        foreach (var customer in sorted)
        {
            replacement.Add(customer.DeepClone());
        }

        summary["customers"] = replacement;
        var totalCount = Int32Value(summary, "totalCount");
        // This rejects a negative count and any sum that would exceed int.MaxValue. For example, a
        // totalCount of 2147483646 with 2 seeded contacts throws instead of wrapping.
        if (totalCount < 0 || totalCount > int.MaxValue - seeded)
        {
            throw InvalidOverlay();
        }

        summary["totalCount"] = totalCount + seeded;
    }

    /// <summary>
    /// Makes server customers readable under stable-sync-id keys by copying their detail response,
    /// and their transactions response when present, from numeric-id keys.
    /// </summary>
    private void AddCanonicalCustomerReadAliases()
    {
        if (_bundleType != "pos-customer-read-v1")
        {
            return;
        }

        // Selects successful detail responses, not transactions ones, with an object body and a
        // positive id. Seeded local views, whose id is null, drop out here.
        var detailResponses = Responses.Values
            .Where(response => response.Status == 200 &&
                response.RequestKey.StartsWith(
                    CustomerDetailKeyPrefix,
                    StringComparison.Ordinal) &&
                !response.RequestKey.Contains("/transactions?", StringComparison.Ordinal) &&
                response.Body is JsonObject)
            .Select(response => (response,
                Body: response.Body as JsonObject ?? throw InvalidOverlay()))
            .Where(static value =>
            {
                var id = ReadNullableInt32(value.Body, "id");
                return id.HasValue && id.Value > 0;
            })
            .ToArray();

        foreach (var (response, customer) in detailResponses)
        {
            var id = ReadNullableInt32(customer, "id") ??
                throw InvalidOverlay();
            // Each selected detail must belong to this business, carry a GUID syncId, and sit
            // under exactly the numeric-id key derived from its own id. Anything else throws.
            if (ReadNullableInt32(customer, "businessId") != _businessId ||
                !TryGuid(customer, "syncId", out var stableId) ||
                !string.Equals(response.RequestKey,
                    PosCustomerOperationalReadPayloadV1.CustomerDetailRequestKey(id),
                    StringComparison.Ordinal))
            {
                throw InvalidOverlay();
            }

            var canonicalKey = CustomerDetailRequestKey(stableId);
            // An existing canonical response, such as one already present in the bundle, is kept
            // and not overwritten.
            if (!Responses.ContainsKey(canonicalKey))
            {
                AddBoundedGeneratedCustomerResponse(
                    canonicalKey,
                    customer.DeepClone() ?? throw InvalidOverlay());
            }

            var positiveTransactionKey =
                PosCustomerOperationalReadPayloadV1.CustomerTransactionsRequestKey(id);
            // Transactions are aliased only if the numeric-id transactions response exists, and it
            // must then be a 200 response with an array body.
            if (Responses.TryGetValue(
                    positiveTransactionKey,
                    out var transactions))
            {
                if (transactions.Status != 200 ||
                    transactions.Body is not JsonArray returnedTransactions)
                {
                    throw InvalidOverlay();
                }

                var canonicalTransactionKey = CustomerTransactionsRequestKey(stableId);
                if (!Responses.ContainsKey(canonicalTransactionKey))
                {
                    AddBoundedGeneratedCustomerResponse(
                        canonicalTransactionKey,
                        returnedTransactions.DeepClone() ?? throw InvalidOverlay());
                }
            }
        }
    }

    /// <summary>
    /// Caps the response map. A map holding 2047 responses accepts one more add, and the next add
    /// throws.
    /// </summary>
    private void AddBoundedGeneratedCustomerResponse(string requestKey, JsonNode body)
    {
        if (Responses.Count >= 2048)
        {
            throw InvalidOverlay();
        }
        AddGeneratedCustomerResponse(requestKey, body);
    }

    /// <summary>
    /// A missing list body makes the null-conditional index yield null, so only the detail
    /// responses are searched. Keys containing "/transactions?" are ignored.
    /// </summary>
    private bool HasAnyCustomerView(string stableId)
    {
        if (TryObjectBody(CustomerListKey)?["customers"] is JsonArray customers &&
            customers.OfType<JsonObject>().Any(customer =>
                StringValue(customer, "syncId") == stableId))
        {
            return true;
        }

        return Responses.Values.Any(response =>
            response.RequestKey.StartsWith(
                CustomerDetailKeyPrefix,
                StringComparison.Ordinal) &&
            !response.RequestKey.Contains("/transactions?", StringComparison.Ordinal) &&
            response.Body is JsonObject customer &&
            StringValue(customer, "syncId") == stableId);
    }

    /// <summary>
    /// Searches the same places as HasAnyCustomerView but counts only views whose id is a positive
    /// integer, which distinguishes server-backed customers from locally seeded ones.
    /// </summary>
    private bool HasPositiveCustomerView(string stableId)
    {
        if (TryObjectBody(CustomerListKey)?["customers"] is JsonArray recommendationRows &&
            recommendationRows.OfType<JsonObject>().Any(customer =>
            {
                if (StringValue(customer, "syncId") != stableId)
                {
                    return false;
                }

                var id = ReadNullableInt32(customer, "id");
                return id.HasValue && id.Value > 0;
            }))
        {
            return true;
        }

        return Responses.Values.Any(response =>
        {
            if (!response.RequestKey.StartsWith(
                    CustomerDetailKeyPrefix,
                    StringComparison.Ordinal) ||
                response.RequestKey.Contains("/transactions?", StringComparison.Ordinal) ||
                response.Body is not JsonObject customer ||
                StringValue(customer, "syncId") != stableId)
            {
                return false;
            }

            var id = ReadNullableInt32(customer, "id");
            return id.HasValue && id.Value > 0;
        });
    }

    /// <summary>
    /// A null id marks a customer without a server id. Money fields start at zero, the revision
    /// starts at 1, and the create dependency copies the operation id, receipt id and result hash
    /// that HasCustomerCreateDependency later validates. Timestamps use the round-trip "O" format,
    /// and updatedAt stays null when the contact has none.
    /// </summary>
    private static JsonObject BuildLocalCustomerView(HybridEdgeLocalCustomerContactV1 local)
    {
        var contact = local.Contact;
        var dependency = local.CreateDependency;
        var result = new JsonObject
        {
            ["id"] = null,
            ["syncId"] = contact.CustomerStableSyncId,
            ["customerStableSyncId"] = contact.CustomerStableSyncId,
            ["businessId"] = contact.BusinessId,
            ["name"] = contact.Name,
            ["phone"] = contact.Phone,
            ["email"] = contact.Email,
            ["address"] = contact.Address,
            ["balance"] = 0m,
            ["isOpenAccount"] = false,
            ["isActive"] = contact.IsActive,
            ["notes"] = contact.Notes,
            ["segment"] = "Regular",
            ["isWholesale"] = false,
            ["maxDebtLimit"] = 0m,
            ["createdAt"] = contact.CreatedAtUtc.ToString("O"),
            ["updatedAt"] = contact.UpdatedAtUtc?.ToString("O"),
            ["businessName"] = null,
            ["totalOrders"] = 0,
            ["totalSpent"] = 0m,
            ["lastOrderDate"] = null,
            ["hybridEdgeRevision"] = 1,
            ["localQueued"] = true,
            ["customerCreateDependency"] = new JsonObject
            {
                ["operationId"] = dependency.OperationId,
                ["receiptId"] = dependency.ReceiptId,
                ["resultSha256"] = dependency.ResultSha256,
            },
        };
        return result;
    }

    /// <summary>
    /// Adds a synthetic 200 response with empty headers. Duplicate keys throw, and unlike
    /// AddBoundedGeneratedCustomerResponse there is no size cap here.
    /// </summary>
    private void AddGeneratedCustomerResponse(string requestKey, JsonNode body)
    {
        if (Responses.ContainsKey(requestKey))
        {
            throw InvalidOverlay();
        }

        _state = _state with
        {
            Responses = Responses.Add(
                requestKey,
                new ResponseState(requestKey, 200, EmptyHeaders(), body)),
        };
    }

    private static JsonElement EmptyHeaders()
    {
        // A JsonElement from a JsonDocument is unusable after the document is disposed, so the
        // root is cloned before the using scope ends.
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    private static string CustomerDetailRequestKey(string stableId)
        => CustomerDetailKeyPrefix + stableId;

    /// <summary>
    /// The transactions key is the detail key plus CustomerTransactionsRequestSuffix, so the two
    /// keys for a stable id always share the detail prefix.
    /// </summary>
    private static string CustomerTransactionsRequestKey(string stableId)
        => CustomerDetailRequestKey(stableId) + CustomerTransactionsRequestSuffix;

    /// <summary>
    /// A transfer operation must consist of exactly two entries that parse as one Debit and one
    /// Credit with equal description, reference, amount and occurrence time.
    /// </summary>
    private void ValidateCustomerTransferOperation(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        if (operation.Count != 2)
        {
            throw InvalidOverlay();
        }

        var payloads = new List<HybridEdgeCustomerBalanceOverlayPayloadV1>(operation.Count);
        foreach (var entry in operation)
        {
            var payloadBytes = RequireCanonicalPayload(entry);
            try
            {
                payloads.Add(HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(payloadBytes));
            }
            finally
            {
                // The raw payload bytes are zeroed even when Parse throws, because the zeroing
                // runs in finally.
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }

        var debit = payloads.Where(static payload => payload.AdjustmentType == "Debit").ToArray();
        var credit = payloads.Where(static payload => payload.AdjustmentType == "Credit").ToArray();
        // Two Debit entries, for example, give debit.Length 2 and credit.Length 0, which throws.
        // Any adjustment type other than Debit or Credit also fails here.
        if (debit.Length != 1 || credit.Length != 1 ||
            !string.Equals(debit[0].Description, credit[0].Description, StringComparison.Ordinal) ||
            !string.Equals(debit[0].Reference, credit[0].Reference, StringComparison.Ordinal) ||
            debit[0].Amount != credit[0].Amount ||
            debit[0].OccurredAtUtc != credit[0].OccurredAtUtc)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Applies a customer field update after checking that the entry and payload agree on bundle
    /// type, command, operation, customer, both revisions and both hashes.
    /// </summary>
    private void ApplyCustomerUpdate(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCustomerUpdateOverlayPayloadV1 payload)
    {
        if (_bundleType != "pos-customer-read-v1" ||
            entry.AggregateType != "customer" ||
            entry.CommandType != "customer.updated" ||
            !string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
            !string.Equals(
                payload.CustomerStableSyncId,
                entry.AggregateId,
                StringComparison.Ordinal) ||
            payload.PreviousCustomerRevision != entry.PreviousAggregateVersion ||
            payload.ResultingCustomerRevision != entry.ResultingAggregateVersion ||
            !FixedSha(payload.CommandSha256, entry.CommandSha256) ||
            !FixedSha(payload.ResultSha256, entry.ResultSha256))
        {
            throw InvalidOverlay();
        }
        // An entry for a customer with no registered version is ignored without error.
        if (!Versions.ContainsKey(new AggregateKey("customer", entry.AggregateId)))
        {
            return;
        }

        var views = RequireCustomerViews(payload.CustomerStableSyncId);
        // For an already-acknowledged version, both views must already carry the resulting
        // revision. Fields that differ are rewritten, and _currentOperationReprojected records
        // that this happened.
        if (IsExactCurrentCustomerVersion(entry))
        {
            if (!CustomerViewsHaveRevision(views, entry.ResultingAggregateVersion))
            {
                throw BaseMismatch("acknowledged-state-differs");
            }
            if (!CustomerViewsMatchUpdate(views, payload))
            {
                ProjectCustomerUpdate(views, payload, entry);
                _currentOperationReprojected = true;
            }
            return;
        }

        // When AdvanceVersion declines, nothing is projected. Otherwise both views must still be
        // at the previous revision before they are rewritten.
        if (!AdvanceVersion(
                "customer",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState))
        {
            return;
        }

        RequireCustomerRevision(views, entry.PreviousAggregateVersion);
        ProjectCustomerUpdate(views, payload, entry);
    }

    private void ApplyCustomerBalance(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload)
    {
        // Because && binds tighter than ||, the NoBalanceChange clause fails only when that
        // adjustment type comes with a command other than payment.manual-created or
        // payment.cash-created.
        if (_bundleType != "pos-customer-read-v1" ||
            entry.AggregateType != "customer" ||
            entry.CommandType is not (
                "customer.balance-adjusted" or
                "customer.balance-transferred" or
                "order.customer-account-transferred" or
                "order.customer-account-transfer-reversed" or
                "payment.manual-created" or
                "payment.cash-created" or
                "payment.reversed" or
                "payment.refunded") ||
            !string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
            !string.Equals(
                payload.CustomerStableSyncId,
                entry.AggregateId,
                StringComparison.Ordinal) ||
            payload.AdjustmentType == "NoBalanceChange" &&
            entry.CommandType is not ("payment.manual-created" or "payment.cash-created") ||
            payload.PreviousCustomerRevision != entry.PreviousAggregateVersion ||
            payload.ResultingCustomerRevision != entry.ResultingAggregateVersion ||
            !FixedSha(payload.CommandSha256, entry.CommandSha256) ||
            !FixedSha(payload.ResultSha256, entry.ResultSha256))
        {
            throw InvalidOverlay();
        }
        if (!Versions.ContainsKey(new AggregateKey("customer", entry.AggregateId)))
        {
            return;
        }

        var views = RequireCustomerViews(payload.CustomerStableSyncId);
        // An acknowledged balance entry only verifies the state: the revision must match and both
        // views must hold the same valid money balance. Nothing is rewritten.
        if (IsExactCurrentCustomerVersion(entry))
        {
            if (!CustomerViewsHaveRevision(views, entry.ResultingAggregateVersion) ||
                !CustomerViewsHaveConsistentBalance(views))
            {
                throw BaseMismatch("acknowledged-state-differs");
            }
            return;
        }

        if (!AdvanceVersion(
                "customer",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState))
        {
            return;
        }

        RequireCustomerRevision(views, entry.PreviousAggregateVersion);
        // The new balance is computed from the detail view before the summary is compared with it,
        // so a BaseMismatch from ComputeCustomerBalance wins over a summary mismatch.
        var currentBalance = DecimalValue(views.Detail, "balance");
        var expectedBalance = ComputeCustomerBalance(
            currentBalance,
            payload,
            BoolValue(views.Detail, "isOpenAccount"));
        if (DecimalValue(views.Summary, "balance") != currentBalance ||
            BoolValue(views.Summary, "isOpenAccount") !=
                BoolValue(views.Detail, "isOpenAccount"))
        {
            throw InvalidOverlay();
        }
        // The projection writes the new balance, and the appended transaction records both the
        // balance before and after the entry on the detail body.
        ProjectCustomerBalance(views, payload, entry, expectedBalance);
        AppendCustomerTransaction(
            views.Detail,
            payload,
            entry,
            currentBalance,
            expectedBalance);
    }

    /// <summary>
    /// Exactly one list row and one detail body must match the stable id. Duplicates throw
    /// InvalidOverlay, and absence throws BaseMismatch("base-missing").
    /// </summary>
    private (JsonObject Summary, JsonObject Detail) RequireCustomerViews(string stableId)
    {
        var customers = RequireArray(RequireObjectBody(CustomerListKey), "customers");
        JsonObject? summary = null;
        foreach (var customerNode in customers)
        {
            if (customerNode is not JsonObject customer ||
                StringValue(customer, "syncId") != stableId)
            {
                continue;
            }

            if (summary is not null)
            {
                throw InvalidOverlay();
            }
            summary = customer;
        }

        JsonObject? detail = null;
        foreach (var response in Responses.Values)
        {
            if (!response.RequestKey.StartsWith(
                    CustomerDetailKeyPrefix,
                    StringComparison.Ordinal) ||
                response.RequestKey.Contains("/transactions?", StringComparison.Ordinal) ||
                response.Body is not JsonObject customer ||
                StringValue(customer, "syncId") != stableId)
            {
                continue;
            }

            if (detail is not null)
            {
                throw InvalidOverlay();
            }
            detail = customer;
        }
        if (summary is null || detail is null)
        {
            throw BaseMismatch("base-missing");
        }

        ValidateCustomerIdentity(summary, stableId);
        ValidateCustomerIdentity(detail, stableId);
        // Both views must share the same id. When both ids are null, their create dependencies
        // must agree on all three fields.
        if (ReadNullableInt32(summary, "id") != ReadNullableInt32(detail, "id"))
        {
            throw InvalidOverlay();
        }

        if (ReadNullableInt32(summary, "id") is null &&
            !CustomerCreateDependencyMatches(summary, detail))
        {
            throw InvalidOverlay();
        }

        return (summary, detail);
    }

    /// <summary>
    /// Rejects a view from another business, a different syncId, an id of zero or below, a null id
    /// without a well-formed create dependency, or a missing positive revision. For example, id 0
    /// throws, and id null is accepted only with a dependency.
    /// </summary>
    private void ValidateCustomerIdentity(JsonObject customer, string stableId)
    {
        var positiveId = ReadNullableInt32(customer, "id");
        if (Int32Value(customer, "businessId") != _businessId ||
            StringValue(customer, "syncId") != stableId ||
            positiveId.HasValue && positiveId.Value <= 0 ||
            !positiveId.HasValue && !HasCustomerCreateDependency(customer) ||
            !TryPositiveInt64(customer, "hybridEdgeRevision", out _))
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// The as-casts cannot yield null here, because the preceding HasCustomerCreateDependency
    /// checks already confirmed both values are objects and &amp;&amp; short-circuits.
    /// </summary>
    private static bool CustomerCreateDependencyMatches(
        JsonObject left,
        JsonObject right)
        => HasCustomerCreateDependency(left) &&
            HasCustomerCreateDependency(right) &&
            StringValue(
                    left["customerCreateDependency"] as JsonObject,
                    "operationId") ==
                StringValue(
                    right["customerCreateDependency"] as JsonObject,
                    "operationId") &&
            StringValue(
                    left["customerCreateDependency"] as JsonObject,
                    "receiptId") ==
                StringValue(
                    right["customerCreateDependency"] as JsonObject,
                    "receiptId") &&
            StringValue(
                    left["customerCreateDependency"] as JsonObject,
                    "resultSha256") ==
                StringValue(
                    right["customerCreateDependency"] as JsonObject,
                    "resultSha256");

    /// <summary>
    /// Checks that a JSON dependency is well-formed and equals the expected record. The result hash
    /// is compared through FixedSha rather than plain string equality.
    /// </summary>
    private static bool CustomerCreateDependencyMatches(
        JsonObject dependency,
        HybridEdgeLocalCustomerCreateDependencyV1 expected)
        => IsCanonicalGuid(StringValue(dependency, "operationId")) &&
            HybridEdgeOperationalReceiptIdV1.IsSupported(
                StringValue(dependency, "receiptId")) &&
            IsSha256(StringValue(dependency, "resultSha256")) &&
            string.Equals(
                StringValue(dependency, "operationId"),
                expected.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                StringValue(dependency, "receiptId"),
                expected.ReceiptId,
                StringComparison.Ordinal) &&
            FixedSha(StringValue(dependency, "resultSha256"), expected.ResultSha256);

    /// <summary>
    /// A dependency counts only if it is an object with a canonical GUID operation id, a supported
    /// receipt id and a SHA-256 result string.
    /// </summary>
    private static bool HasCustomerCreateDependency(JsonObject customer)
    {
        if (customer["customerCreateDependency"] is not JsonObject dependency)
        {
            return false;
        }
        return IsCanonicalGuid(StringValue(dependency, "operationId")) &&
            HybridEdgeOperationalReceiptIdV1.IsSupported(
                StringValue(dependency, "receiptId")) &&
            IsSha256(StringValue(dependency, "resultSha256"));
    }

    /// <summary>
    /// Both the summary and the detail must hold exactly the given revision.
    /// </summary>
    private static bool CustomerViewsHaveRevision(
        (JsonObject Summary, JsonObject Detail) views,
        long revision)
        => RequirePositiveInt64(views.Summary, "hybridEdgeRevision") == revision &&
            RequirePositiveInt64(views.Detail, "hybridEdgeRevision") == revision;

    private static void RequireCustomerRevision(
        (JsonObject Summary, JsonObject Detail) views,
        long revision)
    {
        if (!CustomerViewsHaveRevision(views, revision))
        {
            throw BaseMismatch("revision-moved");
        }
    }

    private static bool CustomerViewsMatchUpdate(
        (JsonObject Summary, JsonObject Detail) views,
        HybridEdgeCustomerUpdateOverlayPayloadV1 payload)
        => CustomerViewMatchesUpdate(views.Summary, payload) &&
            CustomerViewMatchesUpdate(views.Detail, payload);

    /// <summary>
    /// Compares only the editable fields and the revision. The updatedAt and localOperational
    /// fields are not part of the match.
    /// </summary>
    private static bool CustomerViewMatchesUpdate(
        JsonObject customer,
        HybridEdgeCustomerUpdateOverlayPayloadV1 payload)
        => StringValue(customer, "name") == payload.Name &&
            StringValue(customer, "phone") == payload.Phone &&
            StringValue(customer, "email") == payload.Email &&
            StringValue(customer, "address") == payload.Address &&
            StringValue(customer, "notes") == payload.Notes &&
            BoolValue(customer, "isActive") == payload.IsActive &&
            RequirePositiveInt64(customer, "hybridEdgeRevision") ==
                payload.ResultingCustomerRevision;

    private static bool CustomerViewsHaveConsistentBalance(
        (JsonObject Summary, JsonObject Detail) views)
    {
        var balance = DecimalValue(views.Summary, "balance");
        // Both the equality with the detail balance and the IsCustomerMoney range check must hold.
        return balance == DecimalValue(views.Detail, "balance") &&
            IsCustomerMoney(balance);
    }

    private void ProjectCustomerUpdate(
        (JsonObject Summary, JsonObject Detail) views,
        HybridEdgeCustomerUpdateOverlayPayloadV1 payload,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // The same values go into both views so they stay in step. BuildLocalOperationalBinding is
        // called once per view rather than sharing one node between them.
        foreach (var customer in new[] { views.Summary, views.Detail })
        {
            customer["name"] = payload.Name;
            customer["phone"] = payload.Phone;
            customer["email"] = payload.Email;
            customer["address"] = payload.Address;
            customer["notes"] = payload.Notes;
            customer["isActive"] = payload.IsActive;
            customer["hybridEdgeRevision"] = payload.ResultingCustomerRevision;
            customer["updatedAt"] = payload.OccurredAtUtc.ToString("O");
            customer["localOperational"] =
                BuildLocalOperationalBinding(entry);
        }
    }

    /// <summary>
    /// Adds the payload delta to the current balance. For example, 50 plus -80 gives -30, which
    /// throws BaseMismatch("state-moved") unless isOpenAccount is true and -30 passes
    /// IsCustomerMoney.
    /// </summary>
    private static decimal ComputeCustomerBalance(
        decimal currentBalance,
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload,
        bool isOpenAccount)
    {
        var delta = payload.BalanceDelta;
        decimal expectedBalance;
        try
        {
            // Decimal addition throws OverflowException on overflow, which is rethrown as
            // InvalidOverlay.
            expectedBalance = currentBalance + delta;
        }
        catch (OverflowException overflow)
        {
            throw InvalidOverlay(overflow);
        }
        if (!IsCustomerMoney(expectedBalance) ||
            expectedBalance < 0m && !isOpenAccount)
        {
            throw BaseMismatch("state-moved");
        }
        return expectedBalance;
    }
}
