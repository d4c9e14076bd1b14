/*
 * Builds a display sidecar for one order at an exact revision, pairing the order's customer
 * financial state with canonical terminal metadata. All reads run inside one deferred SQLite
 * transaction, so the local order chain, retained command, canonical head and contact lookups
 * share a consistent snapshot. The customer state starts from a base: the protected local creation
 * command, a verified canonical head, or a verified customer floor. It is then folded forward
 * through the local rows to the requested revision, and it is dropped if it does not land exactly
 * on that revision. A display name is filled in from contact sources only when the state lacks
 * one.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    public async Task<HybridEdgeCurrentOrderDisplaySidecarV1?> ReadCurrentOrderDisplaySidecarAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        int? canonicalOrderId,
        long revision,
        CancellationToken cancellationToken)
    {
        // A missing database or a non-positive revision returns null before any connection is
        // opened.
        if (_database is null || revision <= 0)
            return null;

        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The transaction is committed only after every read below, and the early return after the
        // chain read leaves it uncommitted when it is disposed.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> localRows =
            await _store
                .ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // An empty chain or one longer than 4096 entries yields no sidecar at all, rather than a
        // partial one.
        if (localRows is null || localRows.Count == 0 || localRows.Count > 4096)
        {
            return null;
        }

        // The creation entry is recognised by its command type together with a version step from 0
        // to 1. Whether it exists decides between the locally created path and the cloud canonical
        // path.
        HybridEdgeAggregateOverlayEntryV2? createdEntry =
            localRows.FirstOrDefault(entry =>
                string.Equals(entry.CommandType, "order.created", StringComparison.Ordinal)
                && entry.PreviousAggregateVersion == 0
                && entry.ResultingAggregateVersion == 1);
        HybridEdgeTypedPosCommandV2? retainedCommand = null;
        HybridEdgeCurrentOrderCustomerFinancialStateV1? customer = null;
        VerifiedCanonicalOrderHeadBase? canonicalHead = null;
        if (createdEntry is not null)
        {
            retainedCommand = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                createdEntry,
                cancellationToken).ConfigureAwait(false);
            // The floor scope built from the retained command bounds the canonical head read that
            // follows.
            CurrentFloorScope floor = CreateCurrentFloorScope(retainedCommand, businessId, nodeId, orderStableSyncId);
            canonicalHead = await ReadCurrentVerifiedCanonicalOrderHeadAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                canonicalOrderId,
                floor,
                cancellationToken).ConfigureAwait(false);
            // This base from the protected creation command is provisional, and a canonical
            // customer at or below the revision replaces it.
            customer = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                .CreateExactProtectedLocalOrderCustomerBase(
                    retainedCommand,
                    createdEntry,
                    businessId,
                    nodeId,
                    orderStableSyncId)
                .CustomerFinancialBase;
        }
        else
        {
            // Without a local creation entry, only a canonical head that verifies against the
            // local rows is used.
            VerifiedCloudCanonicalOrderHead? verifiedCanonicalHead = await ReadVerifiedExactCloudCanonicalOrderHeadAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                localRows,
                canonicalOrderId,
                cancellationToken).ConfigureAwait(false);
            canonicalHead = verifiedCanonicalHead?.Head;
        }

        HybridEdgeCurrentOrderCustomerFinancialStateV1? canonicalCustomer = canonicalHead?.State.CustomerFinancialBase;
        // The canonical customer wins only if it is not ahead of the target. For example, with
        // canonical version 5 and revision 7 it is taken and later folded; with canonical version
        // 9 the earlier base is kept.
        if (canonicalCustomer is not null && canonicalCustomer.AggregateVersion <= revision)
        {
            customer = canonicalCustomer;
        }

        // The verified floor is consulted only for orders not created locally that have no usable
        // canonical customer.
        if (customer is null && createdEntry is null)
        {
            customer = (await ReadVerifiedCurrentOrderCustomerFloorBaseAsync(
                    _store,
                    _cacheStore,
                    _bundleVerifier,
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    localRows,
                    cancellationToken)
                .ConfigureAwait(false))?.CustomerFinancialBase;
        }

        // Only rows not already counted in the base are folded. For example, a base at version 5
        // with revision 7 applies the local rows that carry it to 7.
        if (customer is not null && customer.AggregateVersion < revision)
        {
            try
            {
                customer = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                    .FoldCurrentOrderCustomerFinancialState(
                        customer,
                        localRows.Where(entry => !IsAlreadyIncludedInCustomerFloorBase(entry, customer!)).ToArray(),
                        Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(), revision);
            }
            catch (InvalidDataException)
            {
                // A fold that rejects its input discards the customer instead of failing the whole
                // read.
                customer = null;
            }
        }

        // Any state that is still short of the revision, or past it, is removed so that the
        // sidecar never shows a customer from another version.
        if (customer is null || customer.AggregateVersion != revision)
        {
            customer = null;
        }

        string? customerId = customer?.CustomerStableSyncId;
        // Name sources are tried in order: the business's local contacts, then the retained
        // command's contact payloads, then the contact bound to the order at this revision.
        if (customerId is not null && customer!.CustomerDisplayName is null)
        {
            IReadOnlyList<HybridEdgeLocalCustomerContactV1> localContacts = _customerContacts is null
                ? Array.Empty<HybridEdgeLocalCustomerContactV1>()
                : await _customerContacts.ReadAsync(businessId, cancellationToken).ConfigureAwait(false);
            PosCustomerContactV1? localContact = localContacts.FirstOrDefault(row =>
                    string.Equals(row.Contact.CustomerStableSyncId, customerId, StringComparison.Ordinal))
                ?.Contact;
            PosCustomerContactV1? boundContact = localContact;
            if (boundContact is null && retainedCommand is not null)
            {
                boundContact = await ReadCustomerContactAsync(
                    connection,
                    transaction,
                    retainedCommand,
                    customerId,
                    new Dictionary<string, PosCustomerContactPayloadV1>(StringComparer.Ordinal),
                    cancellationToken).ConfigureAwait(false);
            }

            boundContact ??= await ReadBoundOrderCustomerContactAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                customerId,
                revision,
                localRows,
                cancellationToken).ConfigureAwait(false);
            if (boundContact is not null)
            {
                // Only the display name is replaced, and every financial field is kept from the
                // folded state.
                customer = customer with { CustomerDisplayName = boundContact.Name };
            }
        }

        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? canonicalTerminalMetadata =
            canonicalHead?.CanonicalTerminalMetadata;
        // Metadata survives only at exactly this revision and for the same canonical order id; a
        // null id matches only a null id.
        if (canonicalTerminalMetadata is null
            || canonicalTerminalMetadata.AggregateVersion != revision
            || canonicalTerminalMetadata.CanonicalOrderId != canonicalOrderId)
        {
            canonicalTerminalMetadata = null;
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Settlement payment source ids are copied into an immutable array, and a null list stays
        // null rather than becoming empty.
        HybridEdgeLocalOperationalOrderCustomerFinancialV1? sidecarCustomer = customer is null
            ? null
            : new HybridEdgeLocalOperationalOrderCustomerFinancialV1(
                customer.CustomerStableSyncId,
                customer.CustomerDisplayName,
                customer.HasActiveCustomerAccountCharge,
                customer.CustomerAccountSettlementPaymentSourceOperationIds is null
                    ? (ImmutableArray<string>?)null
                    : customer.CustomerAccountSettlementPaymentSourceOperationIds.ToImmutableArray());

        return new HybridEdgeCurrentOrderDisplaySidecarV1(sidecarCustomer, canonicalTerminalMetadata);
    }
}
