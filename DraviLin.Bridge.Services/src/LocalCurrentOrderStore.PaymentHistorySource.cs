/*
 * Checks payment history and builds refund writes for a locally held current order. The receipt
 * lookup finds the one local-current journal row that captured a ledger payment. It passes that
 * row's stored blob to the source reader, which parses the command JSON and the recorded result
 * evidence. The reader accepts them only when amounts, versions, items and cash-drawer fields
 * agree with the ledger fact and, for the newest step, with the current snapshot. Refund creation
 * turns a kernel refund overlay into one accepted write, and stored command and result bytes are
 * zeroed after use.
 */
namespace DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;using DraviLin.PosKernel;using Microsoft.Data.Sqlite;using System.Collections.Immutable;using System.Globalization;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;
internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore{
    /// <summary>
    /// Accepts a stored payment source only when it proves this exact payment step on top of
    /// previousVersion. The out values matter only on a true return, because affectsCashDrawer can
    /// already be set when a later check fails.
    /// </summary>
    private static bool TryReadPaymentHistorySource(byte[] source, LocalCurrentOrderKey key, LocalCurrentOrderSnapshot current, LocalCurrentOrderPaymentLedgerFact payment, long previousVersion, string commandType, string commandSha, string payloadSha, out bool affectsCashDrawer, out HybridEdgeLocalCurrentPaymentResultEvidenceV1 originalResult, out string cashShiftStableSyncId){
        const int supportedSchema=1;affectsCashDrawer=false;originalResult=null;cashShiftStableSyncId=null;
        // Splits the stored blob into command and result bytes; a blob that does not unpack is
        // rejected before anything else is read.
        if(!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(source,out var command,out var result))return false;
        // Cheap checks run before any JSON parsing: size caps of 32,768 command bytes and 16,384
        // result bytes, the command digest against the journal hash, and the alias check against
        // the ledger fact.
        try{if(command.Length>32_768||command.Length==0||result is null||result.Length<=0||result.Length>16_384||!MatchesPaymentDigest(command,commandSha)||!IsExactAliasSource(command,payment,key.OrderStableSyncId,previousVersion,commandType,payloadSha))return false;
            using var document=JsonDocument.Parse(command);var root=document.RootElement;var payload=root.GetProperty("payload");
            // Every value is compared exactly: the command schema must be 1, its createdAtUtc must
            // equal the payment's OccurredAtUtc, and amount, currency and payment type must match
            // the ledger.
            if(!MatchesPaymentNumber(root,"schemaVersion",supportedSchema)||!root.TryGetProperty("createdAtUtc",out var occurredAt)||!occurredAt.TryGetDateTimeOffset(out var createdAt)||createdAt!=payment.OccurredAtUtc||!MatchesPaymentNumber(payload,"amount",payment.Amount)||!MatchesPaymentSourceText(payload,"currencyCode",payment.CurrencyCode)||!MatchesPaymentSourceText(payload,"paymentTypeSyncId",payment.PaymentTypeStableSyncId))return false;
            var original=System.Text.Json.JsonSerializer.Deserialize<HybridEdgeLocalCurrentPaymentResultEvidenceV1>(result);
            // The result must name version previousVersion+1 and be internally consistent. For
            // example, final 100 with paid 60 and due 40 passes, but final 100 with paid 60 and
            // due 30 fails. Items need canonical ids, positive versions and no duplicates. Only
            // when this step produced the current revision is the result also compared field by
            // field with the snapshot.
            if(original is null||original.ResultingOrderVersion!=previousVersion+1||original.CapturedAmount!=payment.Captured||original.TenderedAmount!=payment.Tendered||original.FinalAmount is null||original.FinalAmount < 0||original.AmountPaid<payment.Captured||original.AmountDue<0||original.ChangeAmount<0||original.FinalAmount!=original.AmountPaid+original.AmountDue||original.ResultingItems.IsDefaultOrEmpty||original.ResultingItems.Any(static item=>item is null||!IsPredecessorGuid(item.OrderItemStableSyncId)||item.Version<=0||item.QuantityPaid<0)||original.ResultingItems.Select(static item=>item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()!=original.ResultingItems.Length||(previousVersion+1==current.Revision&&!IsExactCurrentPaymentResult(original,payment,current)))return false;
            // A cash command must carry a cash movement whose expected closing amount rose by
            // exactly the captured sum, for example 200 to 250 for a capture of 50. A manual
            // command must carry no cash movement.
            affectsCashDrawer=original.CashMovement is not null;if(commandType=="payment.cash-created"?(!affectsCashDrawer||original.CashMovement.PreviousCashShiftVersion<=0||original.CashMovement.ResultingExpectedClosingAmount-original.CashMovement.PreviousExpectedClosingAmount!=payment.Captured):affectsCashDrawer)return false;
            // For cash, the shift id comes from the command payload's cashClaim and must be a
            // canonical GUID string, otherwise the whole source is rejected.
            if(affectsCashDrawer){if(!payload.TryGetProperty("cashClaim",out var claim)||claim.ValueKind!=JsonValueKind.Object||!claim.TryGetProperty("cashShiftSyncId",out var claimShift)||claimShift.ValueKind!=JsonValueKind.String||!IsPredecessorGuid(claimShift.GetString()))return false;cashShiftStableSyncId=claimShift.GetString();}
            // Parse and deserialize failures of the listed exception types become false. The
            // finally block zeroes both buffers on every path that reaches the try.
            originalResult=original;return true;}catch(Exception exception)when(exception is System.Text.Json.JsonException or InvalidOperationException or FormatException or ArgumentException or OverflowException){return false;}finally{CryptographicOperations.ZeroMemory(command);if(result is not null)CryptographicOperations.ZeroMemory(result);}
    }
    private static bool IsExactCurrentPaymentResult(HybridEdgeLocalCurrentPaymentResultEvidenceV1 result,LocalCurrentOrderPaymentLedgerFact payment,LocalCurrentOrderSnapshot snapshot){
        // Compares the recorded result with the snapshot: revision, status, all amounts and the
        // payment's captured and tendered sums. The result must also hold exactly as many distinct
        // item ids as the snapshot has items.
        if(result is null||result.ResultingOrderVersion!=snapshot.Revision||result.Status!=snapshot.Status||result.AmountPaid!=snapshot.AmountPaid||result.AmountDue!=snapshot.AmountDue||result.ChangeAmount!=snapshot.ChangeAmount||result.FinalAmount!=snapshot.FinalAmount||result.CapturedAmount!=payment.Captured||result.TenderedAmount!=payment.Tendered||result.ResultingItems.IsDefault||result.ResultingItems.Length!=snapshot.Items.Length||result.ResultingItems.Any(static item=>item is null)||result.ResultingItems.Select(static item=>item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()!=snapshot.Items.Length)return false;
        // Duplicate snapshot item ids make ToDictionary throw an ArgumentException, which the
        // caller's catch turns into false. Each result item must then match its snapshot item's
        // revision, paid quantity and status.
        var items=snapshot.Items.ToDictionary(static item=>item.OrderItemStableSyncId,StringComparer.Ordinal);return result.ResultingItems.All(item=>item.OrderItemStableSyncId is not null&&items.TryGetValue(item.OrderItemStableSyncId,out var current)&&item.Version==current.Revision&&item.QuantityPaid==current.QuantityPaid&&item.Status==current.Status);
    }
    /// <summary>
    /// Gives false when the expected value is null, the property is missing or not a JSON string,
    /// or the text differs under ordinal equality.
    /// </summary>
    private static bool MatchesPaymentSourceText(JsonElement root,string name,string expected)=>expected is not null&&root.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String&&value.GetString()==expected;
    /// <summary>
    /// Accepts only a non-empty GUID written exactly as ToString("D") writes it. The round-trip
    /// comparison rejects uppercase and other spellings that TryParseExact would otherwise accept.
    /// </summary>
    private static bool IsPredecessorGuid(string value)=>Guid.TryParseExact(value,"D",out var parsed)&&parsed!=Guid.Empty&&parsed.ToString("D")==value;
    internal static LocalCurrentOrderAcceptedWrite CreateOrderRefundWrite(LocalCurrentOrderReadResult current,HybridEdgePosOrderRefundOverlayV2 overlay,string idempotencyKey,IReadOnlyDictionary<string,string> canonicalPaymentAliases=null){
        // The overlay must apply to the exact snapshot revision, order and currency, with both
        // ledgers known. A refund whose operation id is already in the refund ledger is refused as
        // a duplicate.
        if(!current.IsAvailable||current.MigrationPending||current.Current is not {} snapshot||snapshot.Revision!=overlay.PreviousVersion||snapshot.OrderStableSyncId!=overlay.OrderStableSyncId||snapshot.CurrencyCode!=overlay.CurrencyCode||current.PaymentLedgerState!=LocalCurrentOrderFactState.Known||current.RefundLedgerState!=LocalCurrentOrderFactState.Known||current.PaymentLedger.IsDefault||current.RefundLedger.IsDefault||current.RefundLedger.Any(value=>value.SourceOperationId==overlay.OperationId))throw InvalidCurrentRow("The accepted refund requires its exact local predecessor and ledger.");
        var id=overlay.OperationId;
        // Each tender is matched by source operation id, payment sync id or a caller-supplied
        // alias. Single throws when no payment or more than one payment matches. The allocation
        // must lie between zero and the captured sum, and zero allocations are dropped afterwards.
        var payments=overlay.TenderAllocations.Select(tender=>{string historicalEntry=null;canonicalPaymentAliases?.TryGetValue(tender.PaymentSourceOperationId,out historicalEntry);var payment=current.PaymentLedger.Single(value=>value.SourceOperationId==tender.PaymentSourceOperationId||value.PaymentStableSyncId==tender.PaymentSourceOperationId||(historicalEntry!=null&&value.PaymentStableSyncId==historicalEntry));if(payment.Captured is not>0m||payment.CurrencyCode!=overlay.CurrencyCode||tender.AllocationAmount<0||tender.AllocationAmount>payment.Captured)throw InvalidCurrentRow("The accepted refund payment allocation is inconsistent.");return (tender,payment);}).Where(static value=>value.tender.AllocationAmount>0).ToArray();
        // Allocation fact ids join the refund operation id and the payment sync id with a colon,
        // so one refund gives each payment at most one fact id.
        var allocations=ImmutableArray.ToImmutableArray(payments.Select(value=>new LocalCurrentOrderRefundPaymentAllocationFact(id+":"+value.payment.PaymentStableSyncId,id,value.payment.PaymentStableSyncId,value.tender.AllocationAmount,overlay.OccurredAtUtc,"local-operation",id,null,overlay.KernelResultSha256)));
        // The kept allocations must add up to the refund amount, for example 30 plus 20 for a
        // refund of 50.
        if(allocations.IsEmpty||allocations.Sum(static value=>value.AllocatedAmount)!=overlay.RefundAmount)throw InvalidCurrentRow("The accepted refund allocations do not equal its total.");
        // ToDictionary throws on a repeated item id in the overlay. Every returned item must exist
        // in the snapshot.
        var returned=overlay.ItemReturns.ToDictionary(static value=>value.OrderItemStableSyncId,StringComparer.Ordinal);if(returned.Keys.Any(itemId=>!snapshot.Items.Any(item=>item.OrderItemStableSyncId==itemId)))throw InvalidCurrentRow("The accepted refund refers to an absent local item.");
        // A returned item needs a known returned quantity, the expected revision and a positive
        // quantity that does not overrun the ordered amount. With quantity 3 and 1 already
        // returned, returning 2 gives 3, while returning 3 would give 4 and throws.
        var items=ImmutableArray.ToImmutableArray(snapshot.Items.Select(item=>!returned.TryGetValue(item.OrderItemStableSyncId,out var update)?item:item with{ReturnedQuantity=item.ReturnedQuantity is {} old&&item.Revision==update.ExpectedItemVersion&&update.Quantity>0&&old+update.Quantity<=item.Quantity?old+update.Quantity:throw InvalidCurrentRow("The accepted refund item quantity is inconsistent.")}));
        var itemReturns=ImmutableArray.ToImmutableArray(overlay.ItemReturns.Select(item=>new LocalCurrentOrderItemReturnFact(id+":"+item.OrderItemStableSyncId,id,item.OrderItemStableSyncId,item.Quantity,overlay.OccurredAtUtc,"local-operation",id,null,overlay.KernelResultSha256)));
        // The refund names a single payment source only when exactly one allocation remains. The
        // "cancellation-excess" selection kind marks it as a cancellation refund.
        var refund=new LocalCurrentOrderRefundLedgerFact(id,id,payments.Length==1?payments[0].tender.PaymentSourceOperationId:null,overlay.RefundAmount,overlay.CurrencyCode,"Completed",overlay.OccurredAtUtc,overlay.Reason,idempotencyKey,overlay.KernelResultSha256,"local-operation",null,null,overlay.SelectionKind=="cancellation-excess"?LocalCurrentOrderRefundKind.Cancellation:LocalCurrentOrderRefundKind.Standard,allocations,itemReturns);
        // The write moves the snapshot to the overlay's resulting version and amounts but leaves
        // AmountPaid unchanged. It adds no payment facts or stock movements, and it is validated
        // before it is returned.
        var write=new LocalCurrentOrderAcceptedWrite(current.Key,overlay.PreviousVersion,snapshot with{Revision=overlay.ResultingVersion,Status=overlay.ResultingOrderStatus,AmountDue=overlay.ResultingAmountDue,ChangeAmount=overlay.ResultingChangeAmount,Items=items},overlay.KernelResultSha256,ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,ImmutableArray.Create(refund),ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty);ValidateAcceptedWrite(write);return write;
    }
    /// <summary>
    /// The transaction must belong to this connection so that the read runs inside the caller's
    /// transaction.
    /// </summary>
    internal Task<LocalCurrentOrderReadResult> ReadPaymentHistoryFactsAsync(SqliteConnection connection,SqliteTransaction transaction,LocalCurrentOrderKey key,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(connection);ArgumentNullException.ThrowIfNull(transaction);if(!ReferenceEquals(transaction.Connection,connection))throw new ArgumentException("The payment history transaction belongs to another connection.",nameof(transaction));return ReadCoreAsync(connection,transaction,ValidateKey(key),null,cancellationToken,false);}
    /// <summary>
    /// Returns only the first element of the tuple that the core page read produces.
    /// </summary>
    private async Task<IReadOnlyList<JsonObject>> ReadPaymentPageOrderAsync(SqliteConnection connection,SqliteTransaction tx,int businessId,string nodeId,string key,CancellationToken ct){return (await ReadPaymentPageOrderCoreAsync(connection,tx,businessId,nodeId,key,ct).ConfigureAwait(false)).Item1;}

internal static async Task<LocalCurrentPaymentHistoryRow> ReadPaymentHistoryReceiptAsync(SqliteConnection connection,SqliteTransaction transaction,LocalCurrentOrderKey key,LocalCurrentOrderSnapshot current,LocalCurrentOrderPaymentLedgerFact payment,CancellationToken cancellationToken,bool includeHeld=false){
    // The receipt of a local payment is its own local-current journal row: the operation that
    // captured it, on this order, with the result hash the ledger recorded. A held (quarantined)
    // row counts only when the caller asks for it.
    if(payment.SourceKind!="local-operation"||!IsPredecessorGuid(payment.SourceOperationId)||!IsSha256(payment.ResultSha256))return null;
    await using var command=connection.CreateCommand();command.Transaction=transaction;
    // LIMIT 2 lets the reader tell a unique journal row from an ambiguous one without reading
    // every match.
    command.CommandText="""
        SELECT journal.receipt_id,journal.local_sequence,journal.command_type,journal.command_sha256,journal.command_payload_sha256,journal.deterministic_result_hash,journal.transport_state,journal.expected_aggregate_version,journal.source_command_blob
        FROM hybrid_edge_command_v2_journal AS journal
        WHERE journal.operation_id=$operationId AND journal.business_id=$businessId AND journal.node_id=$nodeId AND journal.branch_id IS NULL
          AND journal.aggregate_type='order' AND journal.aggregate_id=$orderStableSyncId AND journal.deterministic_result_hash=$resultSha256
          AND journal.source_kind='local-current' AND journal.command_type IN ('payment.manual-created','payment.cash-created')
          AND (journal.transport_state IN ('pending','dispatching','ack_uncertain','acked') OR ($includeHeld=1 AND journal.transport_state=$held))
          AND typeof(journal.source_command_blob)='blob'
        LIMIT 2
        """;
    // The held transport state is matched only when $includeHeld is 1, so held rows stay excluded
    // by default.
    AddKeyParameters(command,key);AddParameter(command,"$operationId",payment.SourceOperationId);AddParameter(command,"$resultSha256",payment.ResultSha256);AddParameter(command,"$includeHeld",includeHeld?1:0);AddParameter(command,"$held",HeldTransportState);
    await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
    // A missing row, a null column or a second row for the same operation yields no receipt.
    if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)||Enumerable.Range(0,9).Any(reader.IsDBNull))return null;
    var receiptId=reader.GetString(0);var localSequence=reader.GetInt64(1);var commandType=reader.GetString(2);var commandSha=reader.GetString(3);var payloadSha=reader.GetString(4);var resultSha=reader.GetString(5);var transportState=reader.GetString(6);var previousVersion=reader.GetInt64(7);var source=reader.GetFieldValue<byte[]>(8);
    try{
        // A second row, a non-positive sequence, or a predecessor version outside 0 to one below
        // the current revision yields no receipt.
        if(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)||localSequence<=0||previousVersion<0||previousVersion>=current.Revision)return null;
        // The stored command and result must prove this exact payment step; the result names the
        // order version it produced and, for cash, the shift it moved.
        if(!TryReadPaymentHistorySource(source,key,current,payment,previousVersion,commandType,commandSha,payloadSha,out var affectsCashDrawer,out var originalResult,out var cashShiftStableSyncId))return null;
        // The row reports the version the recorded result produced. When the ledger has no tender
        // category, a fixed label is used instead.
        return new LocalCurrentPaymentHistoryRow(payment,receiptId,localSequence,commandType,commandSha,payloadSha,resultSha,transportState,originalResult.ResultingOrderVersion,payment.TenderCategory??"Ödeme",affectsCashDrawer,null,originalResult,cashShiftStableSyncId);
    }finally{CryptographicOperations.ZeroMemory(source);}
}
}
