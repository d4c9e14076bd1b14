using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    /// <summary>
    /// One cart line's journal history, as the copy-ticket title decision reads it.</summary>
    internal sealed partial record KitchenLineVerdict;

    /// <summary>
    /// The title decision for one paper copy: the per-line verdicts, whether the order had a
    /// ticket, and the job IDs the installing transaction settles.</summary>
    internal sealed record KitchenCopyDecision(
        IReadOnlyDictionary<LocalCurrentOrderItemFact, KitchenLineVerdict> Lines,
        bool OrderHadTicket,
        IReadOnlyList<long> SettlesJobIds)
    {
        /// <summary>The verdict for`line`; Unknown when no verdict is recorded for it.</summary>
        internal KitchenLineHistory HistoryOf(LocalCurrentOrderItemFact line)
            => Lines.TryGetValue(line, out var v) ? v.History : KitchenLineHistory.Unknown;

        /// <summary>The recorded new quantity of line`line`; null unless the line is NeverPrinted.</summary>
        internal decimal? NewQuantityOf(LocalCurrentOrderItemFact line)
            => Lines.TryGetValue(line, out var v) && v.History == KitchenLineHistory.NeverPrinted ? v.NewQuantity : null;

        /// <summary>The title decision over exactly the paper lines this copy will actually print.
        /// <para>Copy when no line is NeverPrinted; nothing (complete document) only when EVERY line
        /// is NeverPrinted with no new quantity AND the order had no ticket; Reprint otherwise.</para></summary>
        internal KitchenPaperTitle TitleOf(IEnumerable<LocalCurrentOrderItemFact> paperLines)
        {
            var paper = paperLines.ToList();
            // With no paper lines the verdicts say nothing, so the title falls back to the order
            // state: Copy if a ticket already existed, otherwise None.
            if (paper.Count == 0) return OrderHadTicket ? KitchenPaperTitle.Copy : KitchenPaperTitle.None;
            // Every printed line having been printed before, or Unknown, makes this a plain Copy;
            // Unknown lines never push the title toward Reprint or None.
            if (!paper.Any(line => HistoryOf(line) == KitchenLineHistory.NeverPrinted)) return KitchenPaperTitle.Copy;
            // None is earned only by a first-ever ticket with whole lines, e.g. two NeverPrinted
            // lines with null new quantity and no prior ticket; one line with a new quantity of 2
            // turns it into Reprint.
            var complete = !OrderHadTicket
                && paper.All(line => HistoryOf(line) == KitchenLineHistory.NeverPrinted
                    && NewQuantityOf(line) == null);
            return complete ? KitchenPaperTitle.None : KitchenPaperTitle.Reprint;
        }

        /// <summary>True when no line's verdict is Unknown.</summary>
        internal bool Certain(IEnumerable<LocalCurrentOrderItemFact> paperLines)
            => paperLines.All(line => HistoryOf(line) != KitchenLineHistory.Unknown);
    }

    /// <summary>
    /// One kitchen-ticket row: its group key, its item sync id, an optional loose key and
    /// its quantity.
    /// </summary>
    private sealed class TicketEntry(KitchenTicketRow row, string key, string itemSyncId, string? looseKey = null, decimal quantity = 0m)
    {
        internal KitchenTicketRow Row { get; } = row;
        internal string Key { get; } = key;
        internal string ItemSyncId { get; } = itemSyncId;
        internal string? LooseKey { get; } = looseKey;
        internal decimal Quantity { get; } = quantity;
        /// <summary>
        /// Set once an entry has been matched, so the same ticket row is not matched twice.
        /// </summary>
        internal bool Consumed { get; set; }
    }

    /// <summary>
    /// Pairs an order with the job IDs to settle for it.
    /// </summary>
    private sealed record KitchenSettlement(string OrderSyncId, IReadOnlyList<long> JobIds);

    private sealed record ReceiptPaymentDetails(
        JsonArray Lines,
        decimal FinalAmount,
        decimal AmountPaid,
        decimal AmountDue,
        decimal? CashTendered,
        decimal? ChangeAmount);

    /// <summary>Applies the payment first, then inserts the idempotent receipt request and its
    /// render-pending jobs inside the same SQLite transaction. A stored row with a differing hash
    /// is an identity conflict (the throw rolls the whole payment back); an equal one is an
    /// idempotent hit.</summary>
    private sealed class PaymentReceiptSideEffect(IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 payment, int business, string node, LocalManualPrintRequest request, string hash, IReadOnlyList<(string Printer, byte[] Document)> plan, ILogger<LocalManualPrintService> log) : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction, HybridEdgeLocalCurrentOrderWriteContextV1 context, CancellationToken ct)
        {
            // The payment runs first on the same transaction, so a later throw here, including the
            // identity conflict, rolls the payment back with the receipt rows.
            await payment.ApplyAsync(connection, transaction, context, ct);
            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT request_hash FROM local_manual_print_requests WHERE business_id=$b AND node_id=$n AND operation_id=$o";
            read.Parameters.AddWithValue("$b", business);
            read.Parameters.AddWithValue("$n", node);
            read.Parameters.AddWithValue("$o", request.OperationId);
            // A stored hash means this operation was already staged; the payment above still ran
            // in this transaction, so only the receipt side stops here.
            if (await read.ExecuteScalarAsync(ct) is string existing)
            {
                // Ordinal comparison: the same operation id with any other request hash is treated
                // as a different request reusing the id.
                if (!string.Equals(existing, hash, StringComparison.Ordinal)) throw new InvalidDataException("payment_receipt_identity_conflict");
                // No jobs are re-inserted and the auto-receipt mark is not repeated on an equal
                // hash, so replays never duplicate print jobs.
                return; // idempotent hit
            }
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO local_manual_print_requests(business_id,node_id,operation_id,request_hash,order_sync_id,kind,created_at) VALUES($b,$n,$o,$h,$s,'RECEIPT',$t)";
            insert.Parameters.AddWithValue("$b", business);
            insert.Parameters.AddWithValue("$n", node);
            insert.Parameters.AddWithValue("$o", request.OperationId);
            insert.Parameters.AddWithValue("$h", hash);
            insert.Parameters.AddWithValue("$s", request.OrderSyncId);
            // Round-trip "O" format keeps the UTC offset and full precision in the stored text.
            insert.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
            await insert.ExecuteNonQueryAsync(ct);
            // One job per planned printer document; an empty plan still records the request row
            // with no jobs.
            foreach (var item in plan)
            {
                await using var add = connection.CreateCommand();
                add.Transaction = transaction;
                // Jobs start as render_pending and share the request's business, node and
                // operation id, which is how they tie back to it.
                add.CommandText = "INSERT INTO local_manual_print_jobs(business_id,node_id,operation_id,printer_name,document,state) VALUES($b,$n,$o,$p,$d,'render_pending')";
                add.Parameters.AddWithValue("$b", business);
                add.Parameters.AddWithValue("$n", node);
                add.Parameters.AddWithValue("$o", request.OperationId);
                add.Parameters.AddWithValue("$p", item.Printer);
                add.Parameters.AddWithValue("$d", item.Document);
                await add.ExecuteNonQueryAsync(ct);
            }

            // Marked only after the request and its jobs are inserted, inside the same
            // transaction, so the mark never exists without them.
            await MarkAutoReceiptAsync(connection, transaction, business, node, request.OperationId, ct);
            log.LogInformation("Local payment receipt staged in payment transaction. OperationId={OperationId}, Jobs={Jobs}", request.OperationId, plan.Count);
        }
    }

    private sealed partial record ReceiptNotice(string OperationId, string CommandType, string OrderStableSyncId, string OrderNumber, string TableName, decimal? Amount, HybridEdgeLocalDailyOrderNumberV1.DisplayDaily? Daily = null);
}
