/*
 * Turns a command's print intents into printer-routed print materializations, persists an
 * authority proof and a hashed evidence record for the operation, and writes local print jobs, all
 * inside the caller's SQLite transaction. ApplyAsync first checks that the lease, authority
 * snapshot and every intent are bound to the same command. It then resolves routes, copies and
 * grouped kitchen payloads through Materialize and ResolveMaterializations and hashes the result
 * into evidence. A first application stores proof and evidence with insert-or-ignore followed by a
 * read-back hash comparison. An exact duplicate instead re-verifies the stored rows, reuses the
 * stored evidence hash, and then rewrites only the local jobs and carried line ids.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Materializes operation-bound print intents into durable print evidence
    /// and local print jobs inside the command journal transaction.
    /// </summary>
    internal sealed partial class HybridEdgeOperationBoundPrintIntentSideEffectV1 : IHybridEdgeCommandJournalV2OperationAdmissionBindingSideEffect
    {
        /// <summary>
        /// Snapshot of the caller's intents taken by the constructor; every check and
        /// materialization loop walks this array in its original order.
        /// </summary>
        private readonly PosOperationBoundPrintIntentV1[] _intents;
        /// <summary>
        /// Signed printer and identity authority; supplies routes, policies, mappings and the proof
        /// hash that PersistAuthorityProofAsync must find stored.
        /// </summary>
        private readonly HybridEdgeOperationBoundPrintAuthoritySnapshotV1 _authority;
        /// <summary>
        /// When present, replaces the paired authority that WriteLocalJobsAsync would otherwise
        /// derive from the context and snapshot.
        /// </summary>
        private readonly HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? _shiftAuthority;
        private readonly ILogger? _logger;
        /// <summary>
        /// Fixed prefix of the warning template in LogReceiptPrinterFallback; structured fields are
        /// appended after it.
        /// </summary>
        internal const string ReceiptPrinterFallbackMessage = "An automatic receipt printed on a fallback receipt printer.";
        /// <summary>
        /// Server line ids aligned by position with the kitchen payload items; CarriedLineIdsOf
        /// echoes them only when the counts and indexes line up exactly.
        /// </summary>
        private readonly IReadOnlyList<string>? _kitchenLineIds;
        /// <summary>
        /// One writer per side-effect instance, used by both the first-application and the
        /// duplicate path.
        /// </summary>
        private readonly HybridEdgeLocalOperationBoundPrintJobWriterV1 _localJobWriter = new();

        internal HybridEdgeOperationBoundPrintIntentSideEffectV1(
            IReadOnlyList<PosOperationBoundPrintIntentV1> intents,
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority,
            HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? shiftAuthority = null,
            ILogger? logger = null,
            IReadOnlyList<string>? kitchenLineIds = null)
        {
            // Logger and kitchen line ids are optional; a null logger only suppresses the fallback
            // warning.
            _logger = logger;
            _kitchenLineIds = kitchenLineIds;
            // ToArray makes a new array, so later changes to the caller's list do not change what
            // ApplyAsync materializes.
            _intents = intents?.ToArray() ?? throw new ArgumentNullException(nameof(intents));
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _shiftAuthority = shiftAuthority;
        }

        /// <summary>
        /// Runs as a side effect of journal admission; every write shares the given transaction, so
        /// any thrown InvalidDataException leaves no proof, evidence, job or metadata row behind
        /// once the caller rolls back.
        /// </summary>
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            cancellationToken.ThrowIfCancellationRequested();
            // With no intents nothing is validated or written, not even the lease checks below.
            if (_intents.Length == 0) return;
            // The binding checks run before any materialization so that a mismatched lease,
            // authority or intent fails before routes are resolved or rows are touched.
            RequireExactOperationBinding(context);
            RequireExactAuthorityBinding(context, _authority);
            RequireExactIntentBindings(context);
            // Collects one entry per routed copy whose kitchen lines can be echoed; filled as a
            // by-product of Materialize.
            var carried = new List<(Guid LineageReceiptId, string[] LineIds)>();
            // Fallback warnings are logged only on the first application; a replay resolves the
            // same routes silently.
            var materializations = Materialize(
                context, _authority, report: !context.IsExactDuplicate, carried);
            // An explicit receipt request that routes nowhere is an error rather than an empty
            // evidence record, for example when the printer module is disabled or no active
            // receipt route sits on the bridge device.
            if (_intents.Any(intent => string.Equals(
                    intent.CommandType,
                    "receipt.print-requested",
                    StringComparison.Ordinal
                )) && materializations.Count == 0)
                throw new InvalidDataException("The signed printer registry has no exact receipt route.");
            // Evidence is built for both paths; the duplicate path needs it to compare hashes, and
            // the first path stores it.
            var evidence = CreateEvidence(context, _authority.ProofSha256, materializations);
            if (context.IsExactDuplicate)
            {
                // A replay trusts nothing it did not re-verify: the stored proof and evidence must
                // still match the command's scope and the stored JSON must hash to its stored
                // hash.
                if (!await HasValidStoredProofEvidenceAsync(
                        connection, transaction, context.Command, context.OfflineLeaseBinding,
                        cancellationToken).ConfigureAwait(false))
                    throw new InvalidDataException("The committed print authority proof is invalid.");
                // An already durable receipt written under the legacy receipt
                // rule deduplicates by its original evidence hash.
                string? storedEvidenceSha256 = await ReadStoredEvidenceSha256Async(
                    connection, transaction, context.Command.OperationId, cancellationToken)
                    .ConfigureAwait(false);
                // A null stored hash means no evidence row exists, and the freshly built evidence
                // is used as is.
                if (storedEvidenceSha256 != null
                    && !FixedSha(storedEvidenceSha256, EvidenceSha256(evidence)))
                {
                    // The replay under the legacy receipt rule gets its own carried list, so the
                    // carried ids only switch together with the evidence they were computed with.
                    var legacyCarried = new List<(Guid LineageReceiptId, string[] LineIds)>();
                    var legacyEvidence = CreateEvidence(context, _authority.ProofSha256,
                        Materialize(context, _authority, report: false, legacyCarried,
                            legacyReceiptRule: true));
                    // If neither hash matches, the freshly computed evidence is kept and the jobs
                    // below are written from it.
                    if (FixedSha(storedEvidenceSha256, EvidenceSha256(legacyEvidence)))
                    {
                        evidence = legacyEvidence;
                        carried = legacyCarried;
                    }
                }
                // Local jobs and carried ids are rewritten on replay, while proof and evidence are
                // not persisted again.
                await WriteLocalJobsAsync(connection, transaction, context, evidence, cancellationToken)
                    .ConfigureAwait(false);
                await WriteCarriedLineIdsAsync(connection, transaction, context, carried, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // Proof is stored before evidence, and both are stored before the jobs, so a conflict
            // on either aborts before any local job is written.
            await PersistAuthorityProofAsync(connection, transaction, context, _authority,
                context.Command.CreatedAtUtc, cancellationToken).ConfigureAwait(false);
            await PersistEvidenceAsync(connection, transaction, evidence,
                context.Command.CreatedAtUtc, cancellationToken).ConfigureAwait(false);
            await WriteLocalJobsAsync(connection, transaction, context, evidence, cancellationToken)
                .ConfigureAwait(false);
            await WriteCarriedLineIdsAsync(connection, transaction, context, carried, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one metadata row per carried lineage receipt id mapping it to the server line ids
        /// of its kitchen subset.
        /// </summary>
        private static async Task WriteCarriedLineIdsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            IReadOnlyList<(Guid LineageReceiptId, string[] LineIds)> carried,
            CancellationToken cancellationToken)
        {
            // Most operations carry nothing, and then no timestamp is taken and no command is
            // created.
            if (carried.Count == 0) return;
            // Uses the current clock, not the command time; this only matters for a newly inserted
            // row.
            var now = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow);
            foreach (var (lineageReceiptId, lineIds) in carried)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // DO NOTHING keeps the first value written for a key, so a replay never overwrites
                // ids already stored for that lineage receipt.
                command.CommandText =
                    """
                    INSERT INTO local_node_metadata (key, value, updated_at_utc)
                    VALUES ($key, $value, $now)
                    ON CONFLICT(key) DO NOTHING;
                    """;
                Add(command, "$key", HybridEdgeLocalPrintDisplayContextV1.CarriedLineIdsKey(
                    context.Command.BusinessId, context.Command.NodeId, lineageReceiptId));
                // The array is wrapped before serialization and written with the web JSON options
                // shared by this class.
                Add(command, "$value", JsonSerializer.Serialize(new JsonValueWrapper<string[]>(lineIds), JsonOptions));
                Add(command, "$now", now);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Echo the server's own line ids for an exact-match kitchen subset, so
        // the local display resolves by server identity rather than index.
        private string[]? CarriedLineIdsOf(
            PosOperationBoundPrintIntentV1 intent, PrintMaterialization routed)
        {
            // Returns null unless both the job type and the kind are KITCHEN and both lists are
            // non-empty. Example: with three line ids, a payload of three items and a route whose
            // source indexes are [0, 2], the result is the first and third ids in hyphenated
            // lowercase form.
            var ids = _kitchenLineIds;
            var sourceIndexes = routed.SourceIndexes;
            if (ids is not { Count: > 0 } || sourceIndexes is not { Count: > 0 }
                || !string.Equals(intent.JobType, "KITCHEN", StringComparison.Ordinal)
                || !string.Equals(intent.Kind, "KITCHEN", StringComparison.Ordinal))
                return null;
            try
            {
                // The payload must carry one item per echoed line id and every
                // routed index must name a valid id; on any mismatch the
                // lineage carries no ids.
                if (JsonNode.Parse(intent.CanonicalPayloadJson) is not JsonObject payload
                    || (payload["items"] as JsonArray) is not { } items
                    || items.Count != ids.Count
                    || sourceIndexes.Any(index => index < 0 || index >= ids.Count)
                    || sourceIndexes.Any(index =>
                        !Guid.TryParse(ids[index], out var guid) || guid == Guid.Empty))
                    return null;
            }
            catch (JsonException) { return null; }
            // Guid.Parse cannot fail here because every index was validated above; parsing and
            // reformatting normalizes each id to the "D" form.
            return sourceIndexes
                .Select(index => Guid.Parse(ids[index]).ToString("D"))
                .ToArray();
        }

        /// <summary>
        /// The local jobs are built from the same evidence that was persisted or verified, so job
        /// contents follow the evidence hash chosen in ApplyAsync.
        /// </summary>
        private ValueTask WriteLocalJobsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            PosOperationBoundPrintEvidenceV1 evidence,
            CancellationToken cancellationToken)
        {
            // Shift authority takes priority; otherwise a paired authority is derived from this
            // command and snapshot.
            var localAuthority = _shiftAuthority
                ?? HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.Create(context, _authority);
            return _localJobWriter.WriteAsync(
                connection,
                transaction,
                new HybridEdgeLocalOperationBoundPrintJobWriteV1(
                    context,
                    evidence,
                    localAuthority,
                    context.Command.CreatedAtUtc),
                cancellationToken);
        }

        /// <summary>
        /// Expands each enabled intent into routed copies. For a receipt with ReceiptCopies 3 on
        /// one route, it yields three materializations with copy ordinals 1, 2 and 3, each with its
        /// own lineage receipt id. Output order follows intent order, then route order, then copy
        /// ordinal.
        /// </summary>
        private IReadOnlyList<PosOperationBoundPrintMaterializationV1> Materialize(
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority,
            bool report = false,
            List<(Guid LineageReceiptId, string[] LineIds)>? carried = null,
            bool legacyReceiptRule = false)
        {
            var materializations = new List<PosOperationBoundPrintMaterializationV1>();
            // With the printer module disabled nothing is materialized.
            if (!authority.Policy.PrinterModuleEnabled) return materializations;
            foreach (var intent in _intents)
            {
                // Intents whose command type and kind are not enabled by the policy contribute
                // nothing and raise no route errors.
                if (!IsPolicyEnabled(authority.Policy, intent)) continue;
                var materializationResult = ResolveMaterializations(
                    authority,
                    intent,
                    report
                        ? (route, count, reason) => LogReceiptPrinterFallback(context, route, count, reason)
                        : null,
                    legacyReceiptRule);
                // Receipt copies are clamped, so a policy of 0 yields 1 copy and a policy of 9
                // yields 5; kitchen jobs always print once.
                var copies = string.Equals(intent.JobType, "RECEIPT", StringComparison.Ordinal)
                    ? Math.Clamp(authority.Policy.ReceiptCopies, 1, 5)
                    : 1;
                foreach (var materialization in materializationResult)
                {
                    // Line ids are resolved once per routed payload and attached to every copy's
                    // lineage id, since all copies share the same items.
                    var carriedLineIds = carried != null
                        ? CarriedLineIdsOf(intent, materialization)
                        : null;
                    for (var copy = 1; copy <= copies; copy++)
                    {
                        var routed = CreateMaterialization(
                            context, intent, materialization.Route, materialization.PayloadJson, copy);
                        materializations.Add(routed);
                        if (carriedLineIds != null)
                            carried!.Add((routed.LineageReceiptId, carriedLineIds));
                    }
                }
            }
            return materializations;
        }

        /// <summary>
        /// Emits one structured warning per receipt routed by fallback; the business id is
        /// formatted culture-invariantly and the aggregate id is reported as the order id.
        /// </summary>
        private void LogReceiptPrinterFallback(
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            HybridEdgeOperationBoundPrinterRouteV1 route,
            int receiptPrinters,
            string reason)
        {
            _logger?.LogWarning(
                ReceiptPrinterFallbackMessage + " Kind={Kind}, Reason={Reason}, Subject={Subject}, PrinterId={PrinterId}, ReceiptPrinters={ReceiptPrinters}, CommandType={CommandType}, OrderSyncId={OrderSyncId}",
                "RECEIPT",
                reason,
                context.Command.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                route.PrinterId,
                receiptPrinters,
                context.Command.CommandType,
                context.Command.AggregateId);
        }

        /// <summary>
        /// Picks eligible routes and splits the intent payload per route. A receipt always resolves
        /// to a single route with the whole payload. Kitchen items are grouped by route and print
        /// group, with one payload per group.
        /// </summary>
        private static IReadOnlyList<PrintMaterialization> ResolveMaterializations(
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority,
            PosOperationBoundPrintIntentV1 intent,
            Action<HybridEdgeOperationBoundPrinterRouteV1, int, string>? receiptFallback = null,
            bool legacyReceiptRule = false)
        {
            // Only active routes on the bridge device for the same job type qualify, and sorting
            // by printer id makes FirstOrDefault below pick the lowest id.
            var eligible = authority.Routes.Where(
                route => route.IsActive
                         && route.DeviceId == authority.CloudBridgeDeviceId
                         && string.Equals(route.JobType, intent.JobType, StringComparison.Ordinal))
                .OrderBy(route => route.PrinterId).ToArray();
            // No eligible route means no materialization, and for kitchen intents the item checks
            // below are skipped entirely.
            if (eligible.Length == 0) return Array.Empty<PrintMaterialization>();
            var sourcePayload = JsonNode.Parse(intent.CanonicalPayloadJson) as JsonObject
                ?? throw new InvalidDataException("The kernel print payload is not an object.");
            if (string.Equals(intent.JobType, "RECEIPT", StringComparison.Ordinal))
            {
                // The chosen route is the first default by printer id, or the lowest printer id if
                // none is default; it is never null here because eligible is non-empty.
                var fallback = SelectKitchenFallback(eligible);
                // Example: printers 1, 2 and 3 with defaults on 2 and 3 give two defaults, so the
                // receipt goes to printer 2 with reason several-default-receipt-printers. A single
                // eligible printer never warns, default or not.
                var defaultReceiptPrinters = eligible.Count(route => route.IsDefault);
                if (eligible.Length > 1 && defaultReceiptPrinters != 1)
                {
                    // Several receipt printers without exactly one default
                    // print on the first default printer, otherwise on the
                    // lowest printer id.
                    if (legacyReceiptRule)
                    {
                        // The legacy rule resolved no printer here; replaying
                        // it keeps the original evidence hash.
                        return Array.Empty<PrintMaterialization>();
                    }
                    // Reporting happens only when a callback was supplied, which Materialize does
                    // only on the first application.
                    receiptFallback?.Invoke(
                        fallback!,
                        eligible.Length,
                        defaultReceiptPrinters == 0 ? "no-default-receipt-printer" : "several-default-receipt-printers");
                }
                return
                [
                    new PrintMaterialization(fallback!, sourcePayload.ToJsonString(JsonOptions))
                ];
            }
            // A kitchen payload without a non-empty items array is rejected rather than silently
            // printing nothing.
            if (sourcePayload["items"] as JsonArray is not { Count: > 0 } items)
                throw new InvalidDataException("A kitchen print intent requires exact items.");
            var menuHeaderFallback = SelectKitchenFallback(eligible);
            // ToDictionary throws on a duplicate product or category sync id in the authority,
            // which aborts the whole side effect.
            var policies = authority.ProductPolicies.ToDictionary(value => value.ProductSyncId);
            var productMappings = authority.ProductMappings.ToDictionary(
                value => value.ProductSyncId,
                value => value.GroupId);
            var categoryMappings = authority.CategoryMappings.ToDictionary(
                value => value.CategorySyncId,
                value => value.GroupId);
            var groups = new Dictionary<string, PrintRouteGroup>(StringComparer.Ordinal);
            // Counts every item, including skipped ones, so each recorded index stays a position
            // in the original items array that CarriedLineIdsOf can align with the server line
            // ids.
            var sourceIndex = -1;
            foreach (var itemNode in items)
            {
                sourceIndex++;
                if (itemNode is not JsonObject item)
                    throw new InvalidDataException("A kitchen print item lacks exact stable authority.");
                HybridEdgeOperationBoundPrinterRouteV1? route;
                long groupId;
                // Menu headers (an explicit null product id) bypass product policy and go to the
                // fallback route under group 0.
                if (IsMenuHeader(item))
                {
                    if (menuHeaderFallback == null) continue;
                    groupId = 0;
                    route = menuHeaderFallback;
                }
                else
                {
                    // A non-header item must carry a non-empty GUID string and a product policy;
                    // an item missing either fails the whole intent.
                    if (!TryReadGuid(item, "productStableSyncId", out var productSyncId)
                        || !policies.TryGetValue(productSyncId, out var policy))
                    {
                        throw new InvalidDataException("A kitchen print item lacks exact stable authority.");
                    }
                    if (!policy.ShouldPrint) continue;
                    // A product mapping wins; a missing or zero product group falls back to the
                    // product's category mapping, and both default to 0.
                    groupId = productMappings.GetValueOrDefault(productSyncId);
                    if (groupId == 0 && policy.CategorySyncId is { } categorySyncId)
                        groupId = categoryMappings.GetValueOrDefault(categorySyncId);
                    // Group 0 never searches assignments. Otherwise the first eligible route
                    // assigned to the group, by printer id, is used, and the fallback route is
                    // used when none is assigned.
                    route = groupId > 0
                        ? eligible.FirstOrDefault(candidate => authority.Assignments.Any(
                            assignment => assignment.GroupId == groupId
                                          && assignment.PrinterId == candidate.PrinterId))
                        : null;
                    route ??= menuHeaderFallback;
                    if (route == null)
                        throw new InvalidDataException("A printable kitchen item has no exact printer route.");
                }
                // For cancellations, an item is dropped only when the route template explicitly
                // sets printOnOrderCancellation (either casing) to false; a missing flag or any
                // other value still prints.
                if ((intent.CommandType == "order.item-cancelled"
                     || string.Equals(intent.Kind, "KITCHEN_CANCELLATION", StringComparison.Ordinal))
                    && route.Template is { ValueKind: JsonValueKind.Object } templateElement
                    && (templateElement.TryGetProperty("printOnOrderCancellation", out var voidFlag)
                        || templateElement.TryGetProperty("PrintOnOrderCancellation", out voidFlag))
                    && voidFlag.ValueKind == JsonValueKind.False)
                {
                    continue;
                }
                // Example: route key "r1" with group 12 gives "r1:group:12". Storing this
                // composite key on the route makes lineage receipt ids differ per group on the
                // same printer.
                var routeKey = $"{route.RouteKey}:group:{groupId}";
                if (!groups.TryGetValue(routeKey, out var group))
                {
                    group = new PrintRouteGroup(
                        route with { RouteKey = routeKey }, groupId, [], []);
                    groups.Add(routeKey, group);
                }
                // Items and their source indexes are appended in pairs, so the two lists in a
                // group stay aligned.
                group.Items.Add((JsonObject)item.DeepClone());
                group.Indexes.Add(sourceIndex);
            }
            // Groups are ordered by composite key with ordinal comparison, so the same input
            // always yields the same materialization order and evidence hash.
            return groups.Values
                .OrderBy(value => value.Route.RouteKey, StringComparer.Ordinal)
                .Select(value =>
                {
                    // Each group payload keeps every top-level field of the source, with only
                    // items replaced and groupId added.
                    var payload = (JsonObject)sourcePayload.DeepClone();
                    var groupItems = new JsonArray();
                    foreach (var item in value.Items) groupItems.Add(item.DeepClone());
                    payload["items"] = groupItems;
                    payload["groupId"] = value.GroupId;
                    return new PrintMaterialization(
                        value.Route, payload.ToJsonString(JsonOptions), value.Indexes);
                })
                .ToArray();
        }

        /// <summary>
        /// Returns the first default route in the given order, else the first route, and null only
        /// for an empty list.
        /// </summary>
        private static HybridEdgeOperationBoundPrinterRouteV1? SelectKitchenFallback(
            IReadOnlyList<HybridEdgeOperationBoundPrinterRouteV1> routes)
        {
            return routes.FirstOrDefault(value => value.IsDefault) ?? routes.FirstOrDefault();
        }

        /// <summary>
        /// Maps command type, and for some commands job type or kind, to the policy switches;
        /// explicit receipt requests are always enabled and unknown command types never are.
        /// </summary>
        private static bool IsPolicyEnabled(
            HybridEdgeOperationBoundPrintPolicyV1 policy,
            PosOperationBoundPrintIntentV1 intent)
        {
            return intent.CommandType switch
            {
                "order.created" => intent.JobType == "RECEIPT"
                    ? policy.AutoPrintReceipts : policy.AutoPrintKitchenOrders,
                // A later addition is a kitchen modification, gated by the
                // same modification setting as quantity/note changes.
                "order.item-added"
                    => policy.AutoPrintKitchenOrders && policy.PrintOrderModifications,
                "order.menu-amended"
                    => intent.Kind == "KITCHEN_CANCELLATION"
                        ? policy.PrintVoidedItems
                        : policy.AutoPrintKitchenOrders && policy.PrintOrderModifications,
                "order.item-cancelled" => policy.PrintVoidedItems,
                // A decrease (cancellation kind) resolves like a void; any
                // other quantity change is a modification like item-added.
                "order.item-quantity-updated" =>
                    intent.Kind == "KITCHEN_CANCELLATION"
                        ? policy.PrintVoidedItems
                        : policy.AutoPrintKitchenOrders && policy.PrintOrderModifications,
                "order.item-options-replaced"
                    or "order.item-note-updated"
                    => policy.AutoPrintKitchenOrders && policy.PrintOrderModifications,
                "order.items-fired" => policy.AutoPrintKitchenOrders,
                "payment.cash-created" or "payment.manual-created"
                    => policy.AutoPrintReceipts,
                "receipt.print-requested" => true,
                _ => false
            };
        }

        /// <summary>
        /// Builds one routed copy: a deterministic lineage id, the payload stamped with kind and
        /// template, and the SHA-256 of its canonical UTF-8 bytes.
        /// </summary>
        private static PosOperationBoundPrintMaterializationV1 CreateMaterialization(
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            PosOperationBoundPrintIntentV1 intent,
            HybridEdgeOperationBoundPrinterRouteV1 route,
            string routedPayloadJson,
            int copyOrdinal)
        {
            // The lineage id depends on route key, kind and copy ordinal, so a replay of the same
            // operation reproduces the same ids.
            var lineageReceiptId = PosOperationBoundPrintIntentPlannerV1.CreateLineageReceiptId(
                context.Command.BusinessId, context.Command.OperationId,
                route.RouteKey, intent.Kind, copyOrdinal);
            var payload = JsonNode.Parse(routedPayloadJson) as JsonObject
                ?? throw new InvalidDataException("The kernel print payload is not an object.");
            payload["kind"] = intent.Kind;
            // The route template replaces any template in the payload; without one, only the
            // route's paper width is sent.
            payload["template"] = route.Template.HasValue
                ? JsonNode.Parse(route.Template.Value.GetRawText())
                : new JsonObject { ["paperWidth"] = route.PaperWidth };
            // The hash is taken over the canonical bytes, not the serializer output, so field
            // order in the intermediate JSON does not affect it.
            var canonicalPayload = CanonicalJsonV1.CanonicalizeToUtf8(payload.ToJsonString(JsonOptions));
            try
            {
                var payloadJson = System.Text.Encoding.UTF8.GetString(canonicalPayload);
                return new PosOperationBoundPrintMaterializationV1(
                    lineageReceiptId,
                    intent.JobType,
                    intent.Kind,
                    intent.TargetStableId,
                    route.PrinterId,
                    route.RouteKey,
                    route.TargetPrinterName,
                    copyOrdinal,
                    payloadJson,
                    CanonicalJsonV1.ComputeSha256Hex(canonicalPayload));
            }
            finally
            {
                // The canonical byte buffer is cleared once the string and hash have been produced
                // from it.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }

        /// <summary>
        /// Every command identity field plus the proof hash goes into the evidence, so the evidence
        /// hash changes if any of them differs.
        /// </summary>
        private static PosOperationBoundPrintEvidenceV1 CreateEvidence(
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            string proofSha256,
            IEnumerable<PosOperationBoundPrintMaterializationV1> materializations)
        {
            return PosOperationBoundPrintIntentPlannerV1.CreateEvidence(
                context.Command.BusinessId, context.Command.NodeId, context.Command.DeviceId,
                context.OfflineLeaseBinding.CloudBridgeDeviceId, context.Command.UserId,
                context.Command.UserScopeSha256, context.Command.RoleVersion,
                context.Command.CommandType, context.Command.EngineVersion,
                context.Command.PermissionLeaseId, context.Command.FencingEpoch,
                context.Command.OperationId, proofSha256, materializations);
        }

        /// <summary>
        /// Inserts the authority proof unless one exists for the operation, then reads back the
        /// proof hash only if every bound column matches. An existing row from another scope or
        /// snapshot yields no row or a different hash, and either case throws.
        /// </summary>
        private static async Task PersistAuthorityProofAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority,
            DateTimeOffset createdAtUtc,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO hybrid_edge_operation_bound_print_authority_proof_v1 (
                    operation_id, business_id, node_id, local_device_id,
                    cloud_bridge_device_id, user_id, user_scope_sha256,
                    role_version, identity_bundle_type, identity_generation_id,
                    identity_snapshot_version, identity_payload_sha256,
                    printer_bundle_type, printer_generation_id,
                    printer_snapshot_version, printer_payload_sha256,
                    proof_sha256, created_at_utc)
                VALUES (
                    $operationId, $businessId, $nodeId, $localDeviceId,
                    $cloudBridgeDeviceId, $userId, $userScopeSha256,
                    $roleVersion, $identityBundleType, $identityGenerationId,
                    $identitySnapshotVersion, $identityPayloadSha256,
                    $printerBundleType, $printerGenerationId,
                    $printerSnapshotVersion, $printerPayloadSha256,
                    $proofSha256, $createdAtUtc)
                ON CONFLICT(operation_id) DO NOTHING;

                SELECT proof_sha256
                FROM hybrid_edge_operation_bound_print_authority_proof_v1
                WHERE operation_id = $operationId
                  AND business_id = $businessId AND node_id = $nodeId
                  AND local_device_id = $localDeviceId
                  AND cloud_bridge_device_id = $cloudBridgeDeviceId
                  AND user_id = $userId
                  AND user_scope_sha256 = $userScopeSha256
                  AND role_version = $roleVersion
                  AND identity_bundle_type = $identityBundleType
                  AND identity_generation_id = $identityGenerationId
                  AND identity_snapshot_version = $identitySnapshotVersion
                  AND identity_payload_sha256 = $identityPayloadSha256
                  AND printer_bundle_type = $printerBundleType
                  AND printer_generation_id = $printerGenerationId
                  AND printer_snapshot_version = $printerSnapshotVersion
                  AND printer_payload_sha256 = $printerPayloadSha256;
                """;
            // Scope values come from the authority, which RequireExactAuthorityBinding has already
            // tied to the command; created_at_utc is used only by the insert.
            BindProofParameters(command, context.Command, authority);
            Add(command, "$createdAtUtc", createdAtUtc.ToString("O"));
            if (!FixedSha(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string,
                    authority.ProofSha256))
                throw new InvalidDataException("The print authority conflicts with its source operation.");
        }

        /// <summary>
        /// Produces the same hash PersistEvidenceAsync stores, so stored and recomputed evidence
        /// can be compared directly.
        /// </summary>
        private static string EvidenceSha256(PosOperationBoundPrintEvidenceV1 evidence)
            => PosOperationBoundPrintIntentPlannerV1.ComputeSha256(
                PosOperationBoundPrintIntentPlannerV1.GetCanonicalEvidenceJson(evidence));

        /// <summary>
        /// Returns null when no evidence row exists for the operation.
        /// </summary>
        private static async Task<string?> ReadStoredEvidenceSha256Async(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string operationId,
            CancellationToken cancellationToken)
        {
            await using var query = connection.CreateCommand();
            query.Transaction = transaction;
            query.CommandText =
                """
                SELECT evidence_sha256
                FROM hybrid_edge_operation_bound_print_evidence_v1
                WHERE operation_id = $operationId;
                """;
            Add(query, "$operationId", operationId);
            return await query.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }

        /// <summary>
        /// Stores canonical evidence JSON with its hash unless a row exists, then compares the
        /// stored hash, so a second different evidence for one operation throws instead of being
        /// kept silently.
        /// </summary>
        private static async Task PersistEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            PosOperationBoundPrintEvidenceV1 evidence,
            DateTimeOffset createdAtUtc,
            CancellationToken cancellationToken)
        {
            var json = PosOperationBoundPrintIntentPlannerV1.GetCanonicalEvidenceJson(evidence);
            var sha256 = PosOperationBoundPrintIntentPlannerV1.ComputeSha256(json);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO hybrid_edge_operation_bound_print_evidence_v1 (
                    operation_id, business_id, node_id, local_device_id,
                    cloud_bridge_device_id, evidence_json, evidence_sha256,
                    created_at_utc)
                VALUES (
                    $operationId, $businessId, $nodeId, $localDeviceId,
                    $cloudBridgeDeviceId, $evidenceJson, $evidenceSha256,
                    $createdAtUtc)
                ON CONFLICT(operation_id) DO NOTHING;
                SELECT evidence_sha256
                FROM hybrid_edge_operation_bound_print_evidence_v1
                WHERE operation_id = $operationId;
                """;
            Add(command, "$operationId", evidence.SourceOperationId);
            Add(command, "$businessId", evidence.BusinessId);
            Add(command, "$nodeId", evidence.NodeId);
            Add(command, "$localDeviceId", evidence.LocalDeviceId);
            Add(command, "$cloudBridgeDeviceId", evidence.CloudBridgeDeviceId.ToString("D"));
            Add(command, "$evidenceJson", json);
            Add(command, "$evidenceSha256", sha256);
            Add(command, "$createdAtUtc", createdAtUtc.ToString("O"));
            var stored = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
            if (!FixedSha(stored, sha256))
                throw new InvalidDataException("The print evidence conflicts with its source operation.");
        }

        /// <summary>
        /// A stored operation either has no print proof, or a proof of a print command bound to
        /// its exact scope and lease device with evidence whose hash matches its stored JSON.
        /// </summary>
        internal static async Task<bool> HasValidStoredProofEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding lease,
            CancellationToken cancellationToken)
        {
            // Returns true when no proof exists, since an operation that never printed has nothing
            // to validate.
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(lease);
            if (!await HasProofAsync(connection, transaction, command.OperationId, cancellationToken).ConfigureAwait(false))
                return true;
            // A proof under a command type outside the print-capable set is treated as invalid.
            if (!ProofCommandTypes.Contains(command.CommandType)) return false;
            await using var query = connection.CreateCommand();
            query.Transaction = transaction;
            // The join requires proof and evidence to agree with each other and with the command
            // on business, node, local device and bridge device; user, scope and role are checked
            // on the proof row.
            query.CommandText =
                """
                SELECT evidence.evidence_json, evidence.evidence_sha256
                FROM hybrid_edge_operation_bound_print_authority_proof_v1 proof
                JOIN hybrid_edge_operation_bound_print_evidence_v1 evidence
                    ON evidence.operation_id = proof.operation_id
                WHERE proof.operation_id = $operationId
                  AND proof.business_id = $businessId AND evidence.business_id = $businessId
                  AND proof.node_id = $nodeId AND evidence.node_id = $nodeId
                  AND proof.local_device_id = $localDeviceId AND evidence.local_device_id = $localDeviceId
                  AND proof.cloud_bridge_device_id = $cloudBridgeDeviceId
                  AND evidence.cloud_bridge_device_id = $cloudBridgeDeviceId
                  AND proof.user_id = $userId
                  AND proof.user_scope_sha256 = $userScopeSha256
                  AND proof.role_version = $roleVersion;
                """;
            Add(query, "$operationId", command.OperationId);
            Add(query, "$businessId", command.BusinessId);
            Add(query, "$nodeId", command.NodeId);
            Add(query, "$localDeviceId", command.DeviceId);
            Add(query, "$cloudBridgeDeviceId", lease.CloudBridgeDeviceId.ToString("D"));
            Add(query, "$userId", command.UserId);
            Add(query, "$userScopeSha256", command.UserScopeSha256);
            Add(query, "$roleVersion", command.RoleVersion);
            await using var reader = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // A proof with no matching evidence row, or a scope mismatch, makes the stored pair
            // invalid.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return false;
            return FixedSha(reader.GetString(1), PosOperationBoundPrintIntentPlannerV1.ComputeSha256(reader.GetString(0)));
        }

        /// <summary>
        /// EXISTS returns 0 or 1 as a SQLite integer, which is converted to a boolean.
        /// </summary>
        private static async Task<bool> HasProofAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string operationId,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_operation_bound_print_authority_proof_v1
                    WHERE operation_id = $operationId);
                """;
            Add(command, "$operationId", operationId);
            return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0;
        }

        /// <summary>
        /// Every intent must name this operation, this command type and the operation-bound print
        /// capability; one mismatch rejects all of them.
        /// </summary>
        private void RequireExactIntentBindings(HybridEdgeCommandJournalV2TransactionalWriteContext context)
        {
            foreach (var intent in _intents)
            {
                if (!string.Equals(intent.SourceOperationId, context.Command.OperationId, StringComparison.Ordinal)
                    || !string.Equals(intent.CommandType, context.Command.CommandType, StringComparison.Ordinal)
                    || !string.Equals(
                        intent.Capability, "printer.dispatch.operation-bound-v1", StringComparison.Ordinal))
                    throw new InvalidDataException("The print intent does not match its source command.");
            }
        }

        /// <summary>
        /// Ties the snapshot to the command's business, node, device, user, scope hash and role
        /// version and to the lease's bridge device, and requires every route to sit on that bridge
        /// device.
        /// </summary>
        private static void RequireExactAuthorityBinding(
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority)
        {
            var command = context.Command;
            if (authority.BusinessId != command.BusinessId
                || !string.Equals(authority.NodeId, command.NodeId, StringComparison.Ordinal)
                || !string.Equals(authority.LocalDeviceId, command.DeviceId, StringComparison.Ordinal)
                || authority.CloudBridgeDeviceId != context.OfflineLeaseBinding.CloudBridgeDeviceId
                || !string.Equals(authority.UserId, command.UserId, StringComparison.Ordinal)
                || !string.Equals(authority.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal)
                || authority.RoleVersion != command.RoleVersion
                || authority.Routes.Any(route => route.DeviceId != authority.CloudBridgeDeviceId))
                throw new InvalidDataException("The print authority is not bound to the exact command.");
        }

        /// <summary>
        /// Rejects non-positive ids and epochs, a lease id or epoch different from the command's,
        /// empty lease GUIDs, a lease missing the command's permission, and hashes that are not
        /// 64-character lowercase hex.
        /// </summary>
        private static void RequireExactOperationBinding(HybridEdgeCommandJournalV2TransactionalWriteContext context)
        {
            var command = context.Command;
            var lease = context.OfflineLeaseBinding;
            if (command.BusinessId <= 0 || command.RoleVersion <= 0 || command.FencingEpoch <= 0 ||
                !string.Equals(command.PermissionLeaseId, lease.LeaseId, StringComparison.Ordinal) ||
                command.FencingEpoch != lease.FencingEpoch ||
                lease.CloudBridgeDeviceId == Guid.Empty || lease.BridgeTokenId == Guid.Empty ||
                lease.ParentPrincipalLeaseId == Guid.Empty ||
                !LeaseNamesTheCommandPermission(command.Descriptor, lease.RequiredUserPermissions) ||
                !IsSha256(lease.CapabilityTokenSha256) || !IsSha256(lease.RequiredUserPermissionsSha256))
                throw new InvalidDataException("The operation-bound print capability lease is invalid.");
        }

        /// <summary>
        /// True when at least one of the descriptor's required, increase or decrease permissions is
        /// non-empty and appears in the leased set under ordinal comparison.
        /// </summary>
        private static bool LeaseNamesTheCommandPermission(
            HybridEdgePosCommandDescriptorV2 descriptor,
            IReadOnlyCollection<string> leasedPermissions)
        {
            return new[]
                {
                    descriptor.RequiredPermission,
                    descriptor.IncreaseRequiredPermission,
                    descriptor.DecreaseRequiredPermission
                }
                .Any(permission => !string.IsNullOrEmpty(permission)
                    && leasedPermissions.Contains(permission, StringComparer.Ordinal));
        }

        /// <summary>
        /// Binds every column that PersistAuthorityProofAsync both inserts and filters on, taking
        /// the operation id from the command and the rest from the snapshot.
        /// </summary>
        private static void BindProofParameters(
            SqliteCommand command,
            HybridEdgeTypedPosCommandV2 source,
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority)
        {
            Add(command, "$operationId", source.OperationId);
            Add(command, "$businessId", authority.BusinessId);
            Add(command, "$nodeId", authority.NodeId);
            Add(command, "$localDeviceId", authority.LocalDeviceId);
            Add(command, "$cloudBridgeDeviceId", authority.CloudBridgeDeviceId.ToString("D"));
            Add(command, "$userId", authority.UserId);
            Add(command, "$userScopeSha256", authority.UserScopeSha256);
            Add(command, "$roleVersion", authority.RoleVersion);
            Add(command, "$identityBundleType", authority.IdentityPin.BundleType);
            Add(command, "$identityGenerationId", authority.IdentityPin.GenerationId);
            Add(command, "$identitySnapshotVersion", authority.IdentityPin.SnapshotVersion);
            Add(command, "$identityPayloadSha256", authority.IdentityPin.PayloadSha256);
            Add(command, "$printerBundleType", authority.PrinterPin.BundleType);
            Add(command, "$printerGenerationId", authority.PrinterPin.GenerationId);
            Add(command, "$printerSnapshotVersion", authority.PrinterPin.SnapshotVersion);
            Add(command, "$printerPayloadSha256", authority.PrinterPin.PayloadSha256);
            Add(command, "$proofSha256", authority.ProofSha256);
        }

        /// <summary>
        /// Route plus group payload; source indexes stay null for receipts, which carry no line
        /// ids.
        /// </summary>
        private sealed record PrintMaterialization(
            HybridEdgeOperationBoundPrinterRouteV1 Route,
            string PayloadJson,
            IReadOnlyList<int>? SourceIndexes = null);

        /// <summary>
        /// Items and Indexes are parallel lists filled together in ResolveMaterializations.
        /// </summary>
        private sealed record PrintRouteGroup(
            HybridEdgeOperationBoundPrinterRouteV1 Route,
            long GroupId,
            List<JsonObject> Items,
            List<int> Indexes);

        /// <summary>
        /// Accepts only a JSON string holding a non-empty GUID; numbers, null or a missing property
        /// return false.
        /// </summary>
        private static bool TryReadGuid(JsonObject value, string property, out Guid result)
        {
            result = Guid.Empty;
            return value[property] is JsonValue jsonValue
                && jsonValue.TryGetValue(out string? text)
                && Guid.TryParse(text, out result)
                && result != Guid.Empty;
        }

        /// <summary>
        /// An explicit null marks a header; an item without the property is not a header and then
        /// fails the product id check.
        /// </summary>
        private static bool IsMenuHeader(JsonObject item)
        {
            return item.TryGetPropertyValue("productStableSyncId", out var value) && value == null;
        }

        /// <summary>
        /// Both values must pass IsSha256 first, so any null, uppercase or wrong-length hash
        /// compares as unequal, and the fixed-time comparison then always sees equal-length
        /// buffers.
        /// </summary>
        private static bool FixedSha(string? left, string right)
        {
            if (!IsSha256(left) || !IsSha256(right)) return false;
            var leftUtf8 = Encoding.ASCII.GetBytes(left!);
            var rightUtf8 = Encoding.ASCII.GetBytes(right);
            try
            {
                return CryptographicOperations.FixedTimeEquals(leftUtf8, rightUtf8);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(leftUtf8);
                CryptographicOperations.ZeroMemory(rightUtf8);
            }
        }

        /// <summary>
        /// Exactly 64 lowercase hex characters; for example, "ABC…" in uppercase fails.
        /// </summary>
        private static bool IsSha256(string? value)
            => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

        private static void Add(SqliteCommand command, string name, object value)
            => command.Parameters.AddWithValue(name, value);

        /// <summary>
        /// The same eleven command types that IsPolicyEnabled maps; a stored proof under any other
        /// type fails HasValidStoredProofEvidenceAsync.
        /// </summary>
        internal static readonly IReadOnlySet<string> ProofCommandTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "order.created",
            "order.item-added",
            "order.menu-amended",
            "order.item-cancelled",
            "order.item-quantity-updated",
            "order.item-note-updated",
            "order.item-options-replaced",
            "order.items-fired",
            "payment.manual-created",
            "payment.cash-created",
            "receipt.print-requested"
        };
        /// <summary>
        /// Web defaults are used both for the carried line id value and for every payload string
        /// built in this class.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    }
}
