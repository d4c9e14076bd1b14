/*
 * Rebuilds a protected local base for an order from its journal prefix inside one deferred SQLite
 * transaction. After argument checks, it reads the exact current item-mutation local order prefix
 * at the expected version. Only a prefix containing an "order.created" entry leads to writing the
 * base and returning true. Any other prefix commits with no writes and returns false, and any
 * exception rolls back and rethrows.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    public async Task<bool> RebaseLocalOrderBaseAndPrefixExactAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        // The order id must round-trip as a non-empty lowercase "D" GUID, so uppercase or braced
        // text fails even though it parses. Every failed check throws the same exception type.
        if (businessId <= 0 ||
            string.IsNullOrWhiteSpace(nodeId) ||
            !Guid.TryParseExact(orderStableSyncId, "D", out var stableOrderId) ||
            stableOrderId == Guid.Empty ||
            orderStableSyncId != stableOrderId.ToString("D") ||
            expectedOrderVersion <= 0 ||
            expectedOrderVersion == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedOrderVersion));
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var journals = await _overlayStore
                .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Without a creation entry there is nothing to rebuild from, so the read-only
            // transaction is committed and false is returned.
            if (journals is null ||
                journals.Count == 0 ||
                !journals.Any(entry => entry.CommandType == "order.created"))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            await CreateProtectedLocalOrderBaseAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                journals,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token has
            // already been cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
