namespace DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Payment;using DraviLin.Edge.Contracts.Transport;using DraviLin.PosKernel;using Microsoft.Data.Sqlite;using System.Collections.Immutable;using System.Globalization;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;
internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore{
    private static bool TryReadPaymentHistorySource(byte[] source, LocalCurrentOrderKey key, LocalCurrentOrderSnapshot current, LocalCurrentOrderPaymentLedgerFact payment, long previousVersion, string commandType, string commandSha, string payloadSha, out bool affectsCashDrawer, out HybridEdgeLocalCurrentPaymentResultEvidenceV1 originalResult, out string cashShiftStableSyncId){
        const int supportedSchema=1;affectsCashDrawer=false;originalResult=null;cashShiftStableSyncId=null;
        if(!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(source,out var command,out var result))return false;
        // Size bounds are 1 to 32768 bytes for the command and 1 to 16384 bytes for the result.
        // The digest check and the alias check run before any JSON parsing.
        try{if(command.Length>32_768||command.Length==0||result is null||result.Length<=0||result.Length>16_384||!MatchesPaymentDigest(command,commandSha)||!IsExactAliasSource(command,payment,key.OrderStableSyncId,previousVersion,commandType,payloadSha))return false;
            using var document=JsonDocument.Parse(command);var root=document.RootElement;var payload=root.GetProperty("payload");
            // createdAtUtc must equal the ledger's OccurredAtUtc exactly, offset included. Amount,
            // currency and payment type must match the ledger fact verbatim.
            if(!MatchesPaymentNumber(root,"schemaVersion",supportedSchema)||!root.TryGetProperty("createdAtUtc",out var occurredAt)||!occurredAt.TryGetDateTimeOffset(out var createdAt)||createdAt!=payment.OccurredAtUtc||!MatchesPaymentNumber(payload,"amount",payment.Amount)||!MatchesPaymentSourceText(payload,"currencyCode",payment.CurrencyCode)||!MatchesPaymentSourceText(payload,"paymentTypeSyncId",payment.PaymentTypeStableSyncId))return false;
            var original=System.Text.Json.JsonSerializer.Deserialize<HybridEdgeLocalCurrentPaymentResultEvidenceV1>(result);
            // The stored result must describe the step from previousVersion to previousVersion+1
            // and balance on its own: with AmountPaid 30 and AmountDue 20, FinalAmount must be 50.
            // Item ids must be canonical, non-empty GUIDs with no duplicates. The comparison
            // against the live snapshot happens only when this step produced the current revision.
            if(original is null||original.ResultingOrderVersion!=previousVersion+1||original.CapturedAmount!=payment.Captured||original.TenderedAmount!=payment.Tendered||original.FinalAmount is null||original.FinalAmount < 0||original.AmountPaid<payment.Captured||original.AmountDue<0||original.ChangeAmount<0||original.FinalAmount!=original.AmountPaid+original.AmountDue||original.ResultingItems.IsDefaultOrEmpty||original.ResultingItems.Any(static item=>item is null||!IsPredecessorGuid(item.OrderItemStableSyncId)||item.Version<=0||item.QuantityPaid<0)||original.ResultingItems.Select(static item=>item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()!=original.ResultingItems.Length||(previousVersion+1==current.Revision&&!IsExactCurrentPaymentResult(original,payment,current)))return false;
            // For "payment.cash-created" a cash movement is required, and the shift's expected
            // closing amount must rise by exactly the captured amount, for example 100 to 125 when
            // 25 is captured. For any other command type a cash movement makes the source invalid.
            affectsCashDrawer=original.CashMovement is not null;if(commandType=="payment.cash-created"?(!affectsCashDrawer||original.CashMovement.PreviousCashShiftVersion<=0||original.CashMovement.ResultingExpectedClosingAmount-original.CashMovement.PreviousExpectedClosingAmount!=payment.Captured):affectsCashDrawer)return false;
            // A cash-affecting source must name its shift in payload.cashClaim.cashShiftSyncId as
            // a canonical GUID string. That id is the only value returned through
            // cashShiftStableSyncId.
            if(affectsCashDrawer){if(!payload.TryGetProperty("cashClaim",out var claim)||claim.ValueKind!=JsonValueKind.Object||!claim.TryGetProperty("cashShiftSyncId",out var claimShift)||claimShift.ValueKind!=JsonValueKind.String||!IsPredecessorGuid(claimShift.GetString()))return false;cashShiftStableSyncId=claimShift.GetString();}
            // Only parse and conversion failures turn into false. The decoded command and result
            // buffers are zeroed on every path, including success.
            originalResult=original;return true;}catch(Exception exception)when(exception is System.Text.Json.JsonException or InvalidOperationException or FormatException or ArgumentException or OverflowException){return false;}finally{CryptographicOperations.ZeroMemory(command);if(result is not null)CryptographicOperations.ZeroMemory(result);}
    }
    private static bool IsExactCurrentPaymentResult(HybridEdgeLocalCurrentPaymentResultEvidenceV1 result,LocalCurrentOrderPaymentLedgerFact payment,LocalCurrentOrderSnapshot snapshot){
        // The item count must equal the snapshot count both before and after removing duplicate
        // ids. This makes the match one-to-one, so a repeated id cannot mask a missing item.
        if(result is null||result.ResultingOrderVersion!=snapshot.Revision||result.Status!=snapshot.Status||result.AmountPaid!=snapshot.AmountPaid||result.AmountDue!=snapshot.AmountDue||result.ChangeAmount!=snapshot.ChangeAmount||result.FinalAmount!=snapshot.FinalAmount||result.CapturedAmount!=payment.Captured||result.TenderedAmount!=payment.Tendered||result.ResultingItems.IsDefault||result.ResultingItems.Length!=snapshot.Items.Length||result.ResultingItems.Any(static item=>item is null)||result.ResultingItems.Select(static item=>item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()!=snapshot.Items.Length)return false;
        // Every result item must exist in the snapshot with the same revision, paid quantity and
        // status.
        var items=snapshot.Items.ToDictionary(static item=>item.OrderItemStableSyncId,StringComparer.Ordinal);return result.ResultingItems.All(item=>item.OrderItemStableSyncId is not null&&items.TryGetValue(item.OrderItemStableSyncId,out var current)&&item.Version==current.Revision&&item.QuantityPaid==current.QuantityPaid&&item.Status==current.Status);
    }
    private static bool MatchesPaymentSourceText(JsonElement root,string name,string expected)=>expected is not null&&root.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String&&value.GetString()==expected;
    /// <summary>
    /// The value must round-trip through the lowercase "D" format, so uppercase, braced or
    /// unhyphenated forms are rejected, and so is the all-zero GUID.
    /// </summary>
    private static bool IsPredecessorGuid(string value)=>Guid.TryParseExact(value,"D",out var parsed)&&parsed!=Guid.Empty&&parsed.ToString("D")==value;
    internal static LocalCurrentOrderAcceptedWrite CreateOrderRefundWrite(LocalCurrentOrderReadResult current,HybridEdgePosOrderRefundOverlayV2 overlay,string idempotencyKey,IReadOnlyDictionary<string,string> canonicalPaymentAliases=null){
        // The refund must apply to exactly the predecessor revision with both ledgers known and
        // loaded. An operation id already present in the refund ledger is rejected, so a replayed
        // refund throws instead of being written twice.
        if(!current.IsAvailable||current.MigrationPending||current.Current is not {} snapshot||snapshot.Revision!=overlay.PreviousVersion||snapshot.OrderStableSyncId!=overlay.OrderStableSyncId||snapshot.CurrencyCode!=overlay.CurrencyCode||current.PaymentLedgerState!=LocalCurrentOrderFactState.Known||current.RefundLedgerState!=LocalCurrentOrderFactState.Known||current.PaymentLedger.IsDefault||current.RefundLedger.IsDefault||current.RefundLedger.Any(value=>value.SourceOperationId==overlay.OperationId))throw InvalidCurrentRow("The accepted refund requires its exact local predecessor and ledger.");
        var id=overlay.OperationId;
        // Single throws when no ledger entry, or more than one, matches the tender by source
        // operation id, stable id or historical alias. Zero-amount allocations are validated and
        // then dropped.
        var payments=overlay.TenderAllocations.Select(tender=>{string historicalEntry=null;canonicalPaymentAliases?.TryGetValue(tender.PaymentSourceOperationId,out historicalEntry);var payment=current.PaymentLedger.Single(value=>value.SourceOperationId==tender.PaymentSourceOperationId||value.PaymentStableSyncId==tender.PaymentSourceOperationId||(historicalEntry!=null&&value.PaymentStableSyncId==historicalEntry));if(payment.Captured is not>0m||payment.CurrencyCode!=overlay.CurrencyCode||tender.AllocationAmount<0||tender.AllocationAmount>payment.Captured)throw InvalidCurrentRow("The accepted refund payment allocation is inconsistent.");return (tender,payment);}).Where(static value=>value.tender.AllocationAmount>0).ToArray();
        var allocations=ImmutableArray.ToImmutableArray(payments.Select(value=>new LocalCurrentOrderRefundPaymentAllocationFact(id+":"+value.payment.PaymentStableSyncId,id,value.payment.PaymentStableSyncId,value.tender.AllocationAmount,overlay.OccurredAtUtc,"local-operation",id,null,overlay.KernelResultSha256)));
        // The sum of the non-zero allocations must equal the refund total. A refund whose
        // allocations are all zero is rejected because nothing is left after filtering.
        if(allocations.IsEmpty||allocations.Sum(static value=>value.AllocatedAmount)!=overlay.RefundAmount)throw InvalidCurrentRow("The accepted refund allocations do not equal its total.");
        // Returned items are keyed by ordinal id, so a duplicate item id in the overlay makes
        // ToDictionary throw.
        var returned=overlay.ItemReturns.ToDictionary(static value=>value.OrderItemStableSyncId,StringComparer.Ordinal);if(returned.Keys.Any(itemId=>!snapshot.Items.Any(item=>item.OrderItemStableSyncId==itemId)))throw InvalidCurrentRow("The accepted refund refers to an absent local item.");
        // Each return must target the expected item revision and keep the running total within the
        // ordered quantity. For example, with quantity 3 and 1 already returned, returning 2 gives
        // 3, while returning 3 throws. Items with a null returned quantity also throw.
        var items=ImmutableArray.ToImmutableArray(snapshot.Items.Select(item=>!returned.TryGetValue(item.OrderItemStableSyncId,out var update)?item:item with{ReturnedQuantity=item.ReturnedQuantity is {} old&&item.Revision==update.ExpectedItemVersion&&update.Quantity>0&&old+update.Quantity<=item.Quantity?old+update.Quantity:throw InvalidCurrentRow("The accepted refund item quantity is inconsistent.")}));
        var itemReturns=ImmutableArray.ToImmutableArray(overlay.ItemReturns.Select(item=>new LocalCurrentOrderItemReturnFact(id+":"+item.OrderItemStableSyncId,id,item.OrderItemStableSyncId,item.Quantity,overlay.OccurredAtUtc,"local-operation",id,null,overlay.KernelResultSha256)));
        // The refund keeps a single payment source id only when exactly one non-zero allocation
        // remains, and null otherwise.
        var refund=new LocalCurrentOrderRefundLedgerFact(id,id,payments.Length==1?payments[0].tender.PaymentSourceOperationId:null,overlay.RefundAmount,overlay.CurrencyCode,"Completed",overlay.OccurredAtUtc,overlay.Reason,idempotencyKey,overlay.KernelResultSha256,"local-operation",null,null,overlay.SelectionKind=="cancellation-excess"?LocalCurrentOrderRefundKind.Cancellation:LocalCurrentOrderRefundKind.Standard,allocations,itemReturns);
        // The new snapshot comes from the overlay's resulting values, and ValidateAcceptedWrite
        // runs before the write is handed back.
        var write=new LocalCurrentOrderAcceptedWrite(current.Key,overlay.PreviousVersion,snapshot with{Revision=overlay.ResultingVersion,Status=overlay.ResultingOrderStatus,AmountDue=overlay.ResultingAmountDue,ChangeAmount=overlay.ResultingChangeAmount,Items=items},overlay.KernelResultSha256,ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,ImmutableArray.Create(refund),ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty);ValidateAcceptedWrite(write);return write;
    }
    /// <summary>
    /// The transaction must belong to this connection, so every read runs against one consistent
    /// snapshot.
    /// </summary>
    internal Task<LocalCurrentOrderReadResult> ReadPaymentHistoryFactsAsync(SqliteConnection connection,SqliteTransaction transaction,LocalCurrentOrderKey key,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(connection);ArgumentNullException.ThrowIfNull(transaction);if(!ReferenceEquals(transaction.Connection,connection))throw new ArgumentException("The payment history transaction belongs to another connection.",nameof(transaction));return ReadCoreAsync(connection,transaction,ValidateKey(key),null,cancellationToken,false);}
    public async Task<IReadOnlyList<LocalCurrentPaymentHistoryOrder>> ReadOperationalPaymentHistoryAsync(int businessId,string nodeId,IReadOnlyList<string>scopedOrderIds,CancellationToken cancellationToken=default,IReadOnlyDictionary<string,long>signedBaseVersions=null){
        if(scopedOrderIds is null)throw new ArgumentNullException(nameof(scopedOrderIds));var rows=new List<LocalCurrentPaymentHistoryOrder>();string cursor=null;var seenOrderIds=new HashSet<string>(StringComparer.Ordinal);
        // Pages are read one order at a time. Every page must report the same total and scope
        // digest as the requested scope, and business, node and order keys must be unique and
        // belong to the caller.
        do{var page=await ReadPaymentPageAsync(businessId,nodeId,DateTimeOffset.MinValue,DateTimeOffset.MaxValue,cursor,1,cancellationToken,scopedOrderIds,signedBaseVersions).ConfigureAwait(false);if(page.TotalCount!=scopedOrderIds.Count||page.ScopeDigest!=ScopeDigest(scopedOrderIds))throw new InvalidOperationException("Local history coverage changed while reading payment history.");foreach(var row in page.Rows){var key=LocalCurrentPaymentHistoryScope.ParseOrderMetadata(row);if(key.BusinessId!=businessId||key.NodeId!=nodeId||!seenOrderIds.Add(key.OrderId))throw new InvalidOperationException("Local metadata exposed an invalid or duplicate history key.");rows.Add(new(key,row));}cursor=page.NextCursor;}while(cursor is not null);return rows;
    }
    private async Task<IReadOnlyList<JsonObject>> ReadPaymentPageOrderAsync(SqliteConnection connection,SqliteTransaction tx,int businessId,string nodeId,string key,CancellationToken ct){return (await ReadPaymentPageOrderCoreAsync(connection,tx,businessId,nodeId,key,ct).ConfigureAwait(false)).Item1;}

internal static async Task<LocalCurrentPaymentHistoryRow> ReadPaymentHistoryReceiptAsync(SqliteConnection connection,SqliteTransaction transaction,LocalCurrentOrderKey key,LocalCurrentOrderSnapshot current,LocalCurrentOrderPaymentLedgerFact payment,CancellationToken cancellationToken,bool includeHeld=false){
    Dictionary<string,JsonArray> returnsByResult=new(StringComparer.Ordinal);
    using(var returns=connection.CreateCommand()){
            returns.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(returns,key.BusinessId,key.NodeId);
            returns.CommandText="SELECT return_fact.\"RefundSourceOperationId\",return_fact.\"OrderItemStableSyncId\",return_fact.\"Quantity_Scaled\",return_fact.\"Quantity_Code\",COALESCE((SELECT json_object('orderItemVersion',item.\"_Revision\",'quantity',item.\"Quantity_Scaled\",'returnedQuantity',item.\"ReturnedQuantity_Scaled\",'status',item.\"RawStatus\",'quantityCode',item.\"Quantity_Code\",'returnedQuantityCode',item.\"ReturnedQuantity_Code\",'orderItemSyncStatus',item.\"_Status\",'orderSynchronizedAt',item.\"BridgeSynchronizedAt\") FROM pos_OrderItem AS item WHERE item.business_id=return_fact.business_id AND item.\"_NodeID\"=return_fact.\"NodeID\" AND item.\"OrderSyncId\"=@o AND item.\"SyncId\"=return_fact.\"OrderItemStableSyncId\"),json('null')) FROM pos_BridgeItemReturn AS return_fact WHERE return_fact.business_id=@b AND return_fact.\"NodeID\"=@n AND return_fact.\"OrderStableSyncId\"=@o AND return_fact.\"BridgeSynchronizedAt\"<=@snapshotTime ORDER BY return_fact.\"RefundSourceOperationId\",return_fact.\"OrderItemStableSyncId\"";
            // Returns are included up to the later of the payment sync time and the order fence
            // acceptance time. Line 81 uses the same cut-off.
            returns.Parameters.AddWithValue("@o",key.OrderStableSyncId);returns.Parameters.AddWithValue("@snapshotTime",(payment.SynchronizedAt>current.Fence.LocallyAcceptedAt?payment.SynchronizedAt:current.Fence.LocallyAcceptedAt).UtcDateTime.ToString("O"));using var returnReader=await returns.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await returnReader.ReadAsync(cancellationToken).ConfigureAwait(false)){
                var resultId=returnReader.GetString(0);var itemId=returnReader.GetString(1);var quantity=returnReader.GetInt64(2);var quantityCode=returnReader.GetString(3);
                // An item row missing from pos_OrderItem yields JSON null, which is stored as a
                // null orderItem.
                using(var embedded=returnReader.GetTextReader(4)){var embeddedCurrent=await embedded.ReadToEndAsync(cancellationToken).ConfigureAwait(false);if(!returnsByResult.TryGetValue(resultId,out var embeddedRows))returnsByResult[resultId]=embeddedRows=[];embeddedRows.Add(new JsonObject
                {["orderItemSyncId"]=itemId,["quantity"]=CodecScalarLocal.CanonicalString(quantity,quantityCode),["orderItem"]=string.IsNullOrEmpty(embeddedCurrent)?null:JsonNode.Parse(embeddedCurrent,default,CodecScalarLocal.StrictLocal)});}
            }
    }
    using var command=connection.CreateCommand();command.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(command,key.BusinessId,key.NodeId);
        command.CommandText="""
        SELECT source.operation_id,source.command_type,source.command_json,source.result_payload_json,source.payload_sha256,source.body_snapshot_protection_algorithm,source.body_snapshot_protection_key_id,source.terminal_state,source.error_kind,source.ordered,delivery.outbox_id,delivery.attempt_count,delivery.maximum_attempts,delivery.batch_id,delivery.linked_order_operation_id,delivery.delivery_state,delivery.blocking_state,delivery.inherited_blocking_operation_id,delivery.last_http_status,delivery.transient_error_code,delivery.next_attempt_at,delivery.lease_until,delivery.leased_at,delivery.accepted_at,delivery.permanently_rejected_at,delivery.unknown_since,delivery.delivery_state_changed_at,delivery.body_sha256,delivery.body_byte_length,delivery.body_snapshot_protection_algorithm AS outbox_body_protection_algorithm,delivery.body_snapshot_protection_key_id AS outbox_body_protection_key_id,delivery.source_command_type,delivery.source_request_payload_sha256,delivery.response_sha256,source.result_payload_json
        FROM pos_BridgeLocalOperation source
        LEFT JOIN pos_BridgeOutboxSnapshot delivery ON delivery.business_id=source.business_id AND delivery.node_id=source.node_id AND delivery.operation_id=source.operation_id AND delivery.delivery_state<>'superseded'
        WHERE source.business_id=@business_id AND source.node_id=@node_id AND source.order_stable_sync_id=@order AND source.base_order_version=@previous AND source.result_order_version=@next AND source.kind='canonical-command' AND source.command_type=@commandType
        ORDER BY delivery.outbox_id
        """;
    // Only the operation that produced the current revision from the one before it is considered.
    command.Parameters.AddWithValue("@order",key.OrderStableSyncId);command.Parameters.AddWithValue("@previous",current.Revision-1);command.Parameters.AddWithValue("@next",current.Revision);
        // The command type is chosen by whether the ledger fact carries a source operation id.
        command.Parameters.AddWithValue("@commandType",payment.SourceOperationId!=null?"if:ORDER_CASH_PAYMENT_APPLIED":"payment.cash-created");
        var sources=new List<(string OperationId,long? OutboxId,bool AffectsCashDrawer,HybridEdgeLocalCurrentPaymentResultEvidenceV1 OriginalResult,string CashShiftStableSyncId,HybridEdgeJournalMutationEvidence Evidence,long BodyByteLength,bool IsOrderPredecessor,bool HasLedger)>();var ledgerLoaded=false;
        using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)){
            // Null checks cover the command text, digest, protection algorithm, terminal state,
            // ordered flag, maximum attempts and batch id.
            var operationId=reader.GetString(0);var commandType=reader.GetString(1);if(await reader.IsDBNullAsync(2,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(4,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(5,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(7,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(9,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(12,cancellationToken).ConfigureAwait(false)||await reader.IsDBNullAsync(13,cancellationToken).ConfigureAwait(false))throw new InvalidOperationException("A local history request snapshot is incomplete.");
            byte[] commandBytes;
            using(var textReader=reader.GetTextReader(2)){commandBytes=await FirstTextFromTextReaderAsync(textReader,cancellationToken).ConfigureAwait(false);}
            byte[] resultBytes;
            using(var textReader=reader.GetTextReader(3)){resultBytes=await FirstTextFromTextReaderAsync(textReader,cancellationToken).ConfigureAwait(false);}
            // The blob is parsed here once more and the decoded command and result buffers are
            // overwritten with zeros. commandBytes itself is left intact, because
            // TryReadPaymentHistorySource parses it again and clears its own copies.
            if(commandBytes!=null&&resultBytes!=null&&HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(commandBytes,out var sourceCommand,out var storedResult)){for(var index=0;index<sourceCommand.Length;index++)sourceCommand[index]=0;if(storedResult!=null)for(var index=0;index<storedResult.Length;index++)storedResult[index]=0;}
            // A source that fails structural, digest or amount checks is skipped, not treated as
            // an error. Column 4 is the stored payload digest and column 12 is the maximum
            // attempts, both passed as the command and payload digests to match.
            if(commandBytes==null||!TryReadPaymentHistorySource(commandBytes,key,current,payment,current.Revision-1,commandType,reader.GetString(4),reader.GetString(12),out var affectsCashDrawer,out var sourceResult,out var cashShiftStableSyncId))continue;
            // The null check blocks synchronously inside the async read loop.
            long? outbox(int column)=>reader.IsDBNullAsync(column,cancellationToken).GetAwaiter().GetResult()?null:reader.GetInt64(column);
            var hasLinkedDelivery=sources.Any(value=>value.OutboxId is not null);
            static HybridEdgeTerminalState Terminal(string value)=>value switch{"success"=>HybridEdgeTerminalState.Success,"rejected"=>HybridEdgeTerminalState.Rejected,"cancelled"=>HybridEdgeTerminalState.Cancelled,_=>throw new InvalidOperationException("A history source has an invalid terminal state.")};
            HybridEdgeLocalMutationMetadataV1 metadata;
            // Without stored evidence, metadata is rebuilt from the row, with the current time as
            // its timestamp.
            if(reader.IsDBNullAsync(18,cancellationToken).GetAwaiter().GetResult())metadata=new(reader.GetString(0),HybridEdgeLocalTenantScopeV1.Create(key.BusinessId.ToString(CultureInfo.InvariantCulture)),key.NodeId,reader.GetString(4),reader.GetInt64(9),Terminal(reader.GetString(7)),null,outbox(10),outbox(11),outbox(12),reader.IsDBNullAsync(13,cancellationToken).GetAwaiter().GetResult()?null:Guid.ParseExact(reader.GetString(13),"D"),null,null,DateTimeOffset.UtcNow);
            else {var evidenceBytes=TextToBytes(await reader.GetTextReader(18).ReadToEndAsync(cancellationToken).ConfigureAwait(false));try{metadata=HybridEdgeLocalMutationMetadataV1.ReadStored(evidenceBytes);}finally{Array.Clear(evidenceBytes);}}
            var commandPayloadDigest=SHA256.HashData(commandBytes);var resultPayloadDigest=SHA256.HashData(resultBytes);var snapshotTime=current.Fence.LocallyAcceptedAt>payment.SynchronizedAt?current.Fence.LocallyAcceptedAt:payment.SynchronizedAt;HybridEdgeJournalMutationEvidence evidence;
            // Pending outcomes carry delivery and cash outbox state. The linked order operation id
            // is kept only when it is 64 characters long and not entirely uppercase.
            if(metadata.Outcome==HybridEdgeLocalMutationOutcome.Pending){evidence=new(outbox(20),reader.GetString(21),reader.GetInt32(22),reader.IsDBNullAsync(23,cancellationToken).GetAwaiter().GetResult()?null:reader.GetString(23),reader.IsDBNullAsync(24,cancellationToken).GetAwaiter().GetResult()?(byte[])null:Guid.ParseExact(reader.GetString(24),"D").ToByteArray(),reader.IsDBNullAsync(25,cancellationToken).GetAwaiter().GetResult()?(byte[])null:Guid.ParseExact(reader.GetString(25),"D").ToByteArray(),commandPayloadDigest,resultPayloadDigest,payment.SynchronizedAt,snapshotTime,affectsCashDrawer,reader.GetString(14).Length==64&&reader.GetString(14)!=reader.GetString(14).ToUpperInvariant()?reader.GetString(14):null,reader.IsDBNullAsync(15,cancellationToken).GetAwaiter().GetResult()?null:HybridEdgeTransferredOutboxEvidenceV7.NormalizeVisibility(reader.GetString(15)),absentOrderWithCash:!hasLinkedDelivery&&affectsCashDrawer,cashShift:cashShiftStableSyncId,cashOutbox:outbox(10),cashState:reader.IsDBNullAsync(16,cancellationToken).GetAwaiter().GetResult()?null:reader.GetString(16),cashVisibility:reader.IsDBNullAsync(17,cancellationToken).GetAwaiter().GetResult()?null:HybridEdgeTransferredOutboxEvidenceV7.NormalizeVisibility(reader.GetString(17)));}else{if(hasLinkedDelivery)throw new InvalidOperationException("A terminal payment source cannot always have current pending delivery metadata.");evidence=new(null,null,0,null,null,null,commandPayloadDigest,resultPayloadDigest,payment.SynchronizedAt,snapshotTime,affectsCashDrawer,null,null,absentOrderWithCash:affectsCashDrawer,cashShift:cashShiftStableSyncId);}
            bool isPredecessor;
            await using(var predecessorLookup=connection.CreateCommand()){predecessorLookup.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(predecessorLookup,key.BusinessId,key.NodeId);predecessorLookup.CommandText="""
            SELECT 1 FROM pos_BridgeLocalOperation source
            WHERE source.business_id=@business_id AND source.node_id=@node_id AND source.order_stable_sync_id=@order AND source.base_order_version=@previous AND source.result_order_version=@next AND source.kind='canonical-command' AND source.operation_id=@operation AND source.result_payload_sha256=@digest AND source.command_sha256=@source AND source.payload_sha256=@payload AND source.ordered=@ordered AND source.command_type=@commandType LIMIT 1
            """;
            // Re-querying with the computed lowercase hex result digest confirms that the bytes
            // just read match the stored digest columns.
            predecessorLookup.Parameters.AddWithValue("@order",key.OrderStableSyncId);predecessorLookup.Parameters.AddWithValue("@previous",current.Revision-1);predecessorLookup.Parameters.AddWithValue("@next",current.Revision);predecessorLookup.Parameters.AddWithValue("@operation",operationId);predecessorLookup.Parameters.AddWithValue("@digest",Convert.ToHexString(resultPayloadDigest).ToLowerInvariant());predecessorLookup.Parameters.AddWithValue("@source",reader.GetString(4));predecessorLookup.Parameters.AddWithValue("@payload",reader.GetString(12));predecessorLookup.Parameters.AddWithValue("@ordered",reader.GetInt64(9));predecessorLookup.Parameters.AddWithValue("@commandType",commandType);isPredecessor=await predecessorLookup.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)!=null;}
            // Ledger existence is queried only for the first source that passes validation. Later
            // sources record false for HasLedger even when the entry exists, so HasLedger is
            // meaningful only on the first element.
            var hasLedger=false;if(!ledgerLoaded){ledgerLoaded=true;await using(var exists=connection.CreateCommand()){exists.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(exists,key.BusinessId,key.NodeId);exists.CommandText="SELECT 1 FROM pos_BridgePaymentLedger WHERE business_id=@business_id AND node_id=@node_id AND order_stable_sync_id=@order AND entry_stable_sync_id=@entry LIMIT 1";exists.Parameters.AddWithValue("@order",key.OrderStableSyncId);exists.Parameters.AddWithValue("@entry",payment.PaymentStableSyncId);hasLedger=await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)!=null;}}
            sources.Add((operationId,outbox(10),affectsCashDrawer,sourceResult,cashShiftStableSyncId,evidence,commandBytes.LongLength,isPredecessor,hasLedger));
        }
        // ledgerLoaded becomes true only once a source has passed TryReadPaymentHistorySource.
        // When no row qualifies, this throws rather than returning null.
        if(!ledgerLoaded)throw new InvalidOperationException("Payment history ledger existence was not read.");
        // Two candidate sets are built: sources whose resulting order version equals the payment's
        // local order version, and cash sources whose movement points at this payment's shift and
        // entry with a shift version step of exactly one (for example 7 to 8). Both sets only
        // admit rows confirmed by the predecessor lookup.
        var target=(sources.Where(value=>value.IsOrderPredecessor&&value.OriginalResult.ResultingOrderVersion==payment.LocalOrderVersion).ToArray(),sources.Where(value=>value.IsOrderPredecessor&&value.AffectsCashDrawer&&value.OriginalResult.CashMovement.CashShiftSyncId==payment.CashShiftStableSyncId&&value.OriginalResult.CashMovement.ResultingEntrySyncId==payment.PaymentStableSyncId&&value.OriginalResult.CashMovement.PreviousCashShiftVersion+1==value.OriginalResult.CashMovement.ResultingCashShiftVersion).ToArray());
        // Exactly one candidate across both sets is required. None or several makes the receipt
        // ambiguous, so no history row is returned and the caller gets null instead of an
        // exception.
        if(target.Item1.Length+target.Item2.Length!=1)return null;
        var source=target.Item1.Length==1?target.Item1[0]:target.Item2[0];
// The key is rebound to the version produced by the chosen source, which may be earlier than the
// current revision.
key=new(current.Key.BusinessId,current.Key.NodeId,current.Key.OrderStableSyncId,source.OriginalResult.ResultingOrderVersion);
        var cashEvidenceAvailable=true;JsonObject cashMovement=null;
        if(source.AffectsCashDrawer){
            using(var cash=connection.CreateCommand()){
                cash.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(cash,key.BusinessId,key.NodeId);
                cash.CommandText=@"SELECT cash_journal.by_operation_id,cash_journal.entry_sync_id,cash_journal.source_local_operation_id,cash_journal.source_local_order_version,cash_journal.proof_kind,cash_journal.affected_amount,cash_journal.source_event_type,cash_journal.review_state,cash_journal.inspection_state,cash_journal.receipt_prepare_operation_id,cash_journal.receipt_completion_operation_id,cash_journal.repair_event_id,cash_journal.pending_diagnostics_id,shift.step,shift.projected_opening_amount,shift.physical_count_amount,shift.counted_amount,shift.other_income_amount,shift.expense_amount,shift.safe_drop_amount,shift.accepted_expected_closing_amount,shift.counted_closing_amount,shift.closing_difference_amount,shift.to_be_added_amount,shift.to_be_collected_amount,shift.return_executed,shift.return_amount,shift.state_digest,shift.idempotency_key,shift.request_sha256,shift.response_sha256,shift.previous_state_digest FROM pos_BridgeCashShiftJournal AS cash_journal INNER JOIN pos_BridgeCashShiftDetail AS shift ON shift.business_id=cash_journal.business_id AND shift.node_id=cash_journal.node_id AND shift.by_operation_id=cash_journal.by_operation_id WHERE cash_journal.business_id=@b AND cash_journal.node_id=@n AND cash_journal.by_operation_id=@operation AND cash_journal.entry_sync_id=@entry AND cash_journal.source_local_order_version=@version AND cash_journal.proof_kind='local-order-cash-movement' AND cash_journal.review_state='none'";
                cash.Parameters.AddWithValue("@operation",source.OperationId);cash.Parameters.AddWithValue("@entry",payment.PaymentStableSyncId);cash.Parameters.AddWithValue("@version",payment.LocalOrderVersion);
                await using var cashReader=await cash.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                if(await cashReader.ReadAsync(cancellationToken).ConfigureAwait(false)){
                    long? sourceVersion(int column)=>cashReader.IsDBNullAsync(column,cancellationToken).GetAwaiter().GetResult()?null:cashReader.GetInt64(column);
                    cashMovement=await CashShiftStore.ReadCashShiftFactObjectAsync(cashReader,cancellationToken).ConfigureAwait(false);
                    // Any mismatch between the cash journal row, the shift detail and the stored
                    // cash movement throws rather than degrading the result. Column 14 is the
                    // shift step, which must be positive.
                    if(cashReader.GetString(2)!=source.OperationId||cashReader.GetString(4)!="local-order-cash-movement"||sourceVersion(3)!=payment.LocalOrderVersion||cashReader.GetDecimal(5)==0||cashReader.GetInt64(14)<=0||cashReader.GetDecimal(20)!=payment.Captured||cashReader.GetDecimal(21)!=payment.CashChange||cashReader.GetDecimal(23)!=payment.Captured||!string.Equals(source.OriginalResult.CashMovement.POSOrderUnitSyncId,payment.CashRegisterStableId,StringComparison.Ordinal)||!string.Equals(source.OriginalResult.CashMovement.ResultingEntrySyncId,payment.PaymentStableSyncId,StringComparison.Ordinal)||!string.Equals(source.OriginalResult.CashMovement.CashShiftSyncId,payment.CashShiftStableSyncId,StringComparison.Ordinal)||source.OriginalResult.CashMovement.ResultingCashShiftVersion!=sourceVersion(14)||source.OriginalResult.CashMovement.PreviousCashShiftVersion+1!=source.OriginalResult.CashMovement.ResultingCashShiftVersion||source.OriginalResult.CashMovement.ResultingCashShiftVersion!=payment.CashShiftVersion||source.OriginalResult.CashMovement.ResultingExpectedClosingAmount!=payment.CashShiftExpectedClosingAmount)throw new InvalidOperationException("The exact cash payment row changed while the local-v7 unit was being read.");
                }
            }
            var cashSource=source.OriginalResult.CashMovement.CashShiftSyncId;
            if(string.IsNullOrEmpty(cashSource))cashEvidenceAvailable=false;
            else {
            HybridEdgeCachedResponseMetadataV7 decodedCashMetadata=null;
            await using(var metadata=connection.CreateCommand()){
                metadata.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(metadata,key.BusinessId,key.NodeId);metadata.CommandText="SELECT \"BridgeResponseMetadataAlgorithm\",\"BridgeResponseMetadataKeyId\",x'' AS \"BridgeResponseMetadataProtectedBlob\",\"BridgeResponseMetadataProtectedLength\",\"BridgeResponseMetadataPlaintextDigest\" FROM pos_CashShift WHERE business_id=@b AND \"_NodeID\"=@n AND \"SyncId\"=@cash LIMIT 1";
                // The node-scoped context string and the "local-cash:" operation binding must
                // match the values used when the metadata was written.
                metadata.Parameters.AddWithValue("@cash",cashSource);await using var metadataReader=await metadata.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);if(await metadataReader.ReadAsync(cancellationToken).ConfigureAwait(false) && !await metadataReader.IsDBNullAsync(2,cancellationToken).ConfigureAwait(false)){byte[] storedMetadata;using(var textReader=metadataReader.GetTextReader(2)){var encoded=await FirstTextFromTextReaderAsync(textReader,cancellationToken).ConfigureAwait(false);storedMetadata=encoded is null?null:Convert.FromBase64String(GetUtf8String(encoded));}if(storedMetadata is not null)using(var activeDecryptor=HybridEdgeTransferredOutboxEvidenceV7.CreateCachePayloadDecryptor(metadataReader.GetString(0),"node-v7|"+key.BusinessId.ToString(CultureInfo.InvariantCulture)+"|"+key.NodeId,metadataReader.GetString(1)))decodedCashMetadata=HybridEdgeTransferredOutboxEvidenceV7.TrustAndDecodeCachedResponseMetadataForP1BSingleFlight(metadataReader.GetString(0),metadataReader.GetString(1),(string.Concat(string.Concat("HybridEdgeCacheMetadataV7",(char)0,"cash_shifts",(char)0,"node-v7|"+key.BusinessId.ToString(CultureInfo.InvariantCulture)+"|"+key.NodeId,(char)0,"local-cash:"+source.OperationId,(char)0),storedMetadata)??throw new InvalidOperationException("The accepted cash intent cache metadata is absent."))??throw new InvalidOperationException("The accepted cash intent could not be decoded."),activeDecryptor);}
            }
            byte[] cashPlaintext=null;long cashPlaintextByteLength=0;string cashPlaintextSha256=null;
            if(source.OutboxId is {} sourceOutboxId){
                // The outbox body length must be between 1 and int.MaxValue because it sizes the
                // payload read.
                await using(var byteLength=connection.CreateCommand()){byteLength.Transaction=transaction;HybridEdgeJournalStore.BindNodeWhere(byteLength,key.BusinessId,key.NodeId);byteLength.CommandText="SELECT body_byte_length FROM pos_BridgeOutboxSnapshot WHERE business_id=@b AND node_id=@n AND operation_id=@operation LIMIT 1";byteLength.Parameters.AddWithValue("@operation",source.OperationId);var value=await byteLength.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);if(value is null || value is DBNull || !TryReadInt64Sqlite(value,out var storedLength) || storedLength<=0 || storedLength>int.MaxValue)throw new InvalidOperationException("The cash intent outbox body length is invalid.");cashPlaintextByteLength=storedLength;}
                var keyIdentity=await TransferredOutboxPayloadCodecV7.ReadManagedKeyIdentityAsync(connection,transaction,cancellationToken).ConfigureAwait(false);using var payloadDecryptor=TransferredOutboxPayloadCodecV7.CreatePayloadDecryptor(keyIdentity.Algorithm,"node-v7|"+key.BusinessId.ToString(CultureInfo.InvariantCulture)+"|"+key.NodeId,keyIdentity.KeyId);cashPlaintext=await TransferredOutboxPayloadCodecV7.ReadPayloadBlobAsync(connection,transaction,key.BusinessId,key.NodeId,sourceOutboxId,checked((int)cashPlaintextByteLength),payloadDecryptor,cancellationToken).ConfigureAwait(false);cashPlaintextSha256=TransferredOutboxPayloadCodecV7.HashHex(cashPlaintext);
            }
            cashEvidenceAvailable=HybridEdgeTransferredOutboxEvidenceV7.TrySupportsDurableLocalOperation(
                cashMovement,cashSource,decodedCashMetadata?.TransportOperation,
                decodedCashMetadata?.ResponseBodySha256,source.OriginalResult.CashMovement.EvidenceSha256,
                decodedCashMetadata?.RequestEntityFingerprint,
                "node-v7|"+key.BusinessId.ToString(CultureInfo.InvariantCulture)+"|"+key.NodeId,
                key.BusinessId.ToString(CultureInfo.InvariantCulture),key.NodeId,source.OperationId,cashPlaintext,cashPlaintextByteLength,cashPlaintextSha256,out _);
            // Unsupported durable evidence drops the cash movement object while the receipt is
            // still returned.
            if(!cashEvidenceAvailable)cashMovement=null;
            }
        }
        // A chosen cash source must continue the same shift version chain as the current order's
        // cash movement.
        if(target.Item2.Length==1&&target.Item2[0].OriginalResult.CashMovement.PreviousCashShiftVersion!=current.CashMovement.PreviousCashShiftVersion)throw new InvalidOperationException("The cash payment result contradicts its cash predecessor chain.");
        var resultItems=target.Item2.Length==1?target.Item2[0].OriginalResult.ResultingItems:source.OriginalResult.ResultingItems;
        var items=new JsonArray();foreach(var value in resultItems){
            // Returns linked to the cash source take precedence over those linked to the order
            // source.
            if(!returnsByResult.TryGetValue(source.OperationId,out var rows))rows=[];if(target.Item2.Length==1&&returnsByResult.TryGetValue(target.Item2[0].OperationId,out var cashRows))rows=cashRows;
            var item=rows.FirstOrDefault(row=>string.Equals(row["orderItemSyncId"]?.GetValue<string>(),value.OrderItemStableSyncId,StringComparison.Ordinal));
            items.Add(new JsonObject{["orderItemVersion"]=value.Version,["quantity"]=value.QuantityPaid.ToString(CultureInfo.InvariantCulture),["returnedQuantity"]=item?["quantity"]?.DeepClone(),["status"]=100,["orderItemSyncId"]=value.OrderItemStableSyncId,["orderItem"]=item?["orderItem"]?.DeepClone()});
        }
        var paymentResult=new JsonObject{["orderSyncId"]=key.OrderStableSyncId,["orderVersion"]=source.OriginalResult.ResultingOrderVersion,["results"]=payment.SourceOperationId!=null?null:new JsonArray{new JsonObject{["cashShiftResult"]=cashMovement}},["expectedAmount"]=CanonicalMoneyText(payment.Tendered),["totalPaidAmount"]=CanonicalMoneyText(source.OriginalResult.AmountPaid),["remainingAmount"]=CanonicalMoneyText(source.OriginalResult.AmountDue),["remainingItems"]=new JsonArray(),["changeAmount"]=CanonicalMoneyText(source.OriginalResult.ChangeAmount),["status"]=100,["currencyCode"]=payment.CurrencyCode!,["orderItems"]=items};
        var paymentEvidence=new HybridEdgeLocalCurrentPaymentResultEvidenceV1(source.OriginalResult.CanonicalRequestFingerprintSha256,source.OriginalResult.OrderSyncId,source.OriginalResult.ResultingOrderVersion,source.OriginalResult.AmountPaid,CanonicalMoneyText(source.OriginalResult.AmountPaid),source.OriginalResult.AmountDue,CanonicalMoneyText(source.OriginalResult.AmountDue),source.OriginalResult.ChangeAmount,CanonicalMoneyText(source.OriginalResult.ChangeAmount),source.OriginalResult.FinalAmount,CanonicalMoneyText(source.OriginalResult.FinalAmount),payment.Captured!,CanonicalMoneyText(payment.Captured),source.OriginalResult.ResultingItems,source.OriginalResult.ResultingStatus,source.OriginalResult.ResultingStatusCode,source.OriginalResult.CreatedOperation,source.OriginalResult.CashMovement);
        var mapKind=cashEvidenceAvailable&&target.Item2.Length==1&&target.Item1.Length==0?LocalCurrentPaymentHistoryMapKind.ExactCashMovement:LocalCurrentPaymentHistoryMapKind.ExactOrder;
        // The stored body length is attached only when the source produced the current revision.
        return new(new(key,payment.SourceOperationId ?? $"cash-payment:{payment.PaymentStableSyncId}:order:{payment.LocalOrderVersion}",key,payment.SourceOperationId!=null?154:151,2,new DateTimeOffset(HybridEdgeJournalStore.CanonicalJournalUtcTicks(source.Evidence.SnapshotObservedAtUtc),TimeSpan.Zero),new DateTimeOffset(HybridEdgeJournalStore.CanonicalJournalUtcTicks(source.Evidence.RequestRecordedAtUtc),TimeSpan.Zero),source.Evidence,payment.SourceOperationId!=null?null:cashMovement is null?null:JsonNode.Parse(cashMovement.ToJsonString()),mapKind,200,paymentResult,paymentEvidence),source.OriginalResult.ResultingOrderVersion,source.OriginalResult.ResultingOrderVersion==current.Revision?source.BodyByteLength:null);
    }
    private async Task<(IReadOnlyList<JsonObject> Rows,bool ObservedOutboxRevision)> ReadPaymentPageOrderCoreAsync(SqliteConnection connection,SqliteTransaction tx,int businessId,string nodeId,string key,CancellationToken ct)
    {
        using var command=connection.CreateCommand();command.Transaction=tx;
        HybridEdgeJournalStore.BindNodeWhere(command,businessId,nodeId);
        command.CommandText=HybridEdgeJournalStore.LocalCurrentOrderSelect;
        command.Parameters.AddWithValue("@o",key);
        var rows=new List<JsonObject>(1);var observedOutboxRevision=false;
        await using var reader=await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // The key must select at most one row. A second match throws instead of picking one.
            if(rows.Count==1)throw new InvalidOperationException("One exact local payment page key matched multiple rows.");
            var row=await ReadCurrentOrderObjectAsync(reader,businessId,nodeId,ct).ConfigureAwait(false);
            var lastColumn=reader.FieldCount-1;
            if(reader.GetName(lastColumn)!="ObservedPaymentOutboxRevision"||reader.GetFieldType(lastColumn)!=typeof(long)||await reader.IsDBNullAsync(lastColumn,ct).ConfigureAwait(false))throw new InvalidOperationException("The coupled local history outbox-revision snapshot is invalid.");
            var observed=reader.GetInt64(lastColumn);
            // The value must fit in 0..255, and only 1 sets the observed flag.
            if((byte)observed!=observed)throw new InvalidOperationException("The payment-history unknown outbox-revision byte is outside 0..255.");observedOutboxRevision=(byte)observed==1;
            row["_NodeID"]=nodeId;
            rows.Add(row);
        }
        return(rows,observedOutboxRevision);
    }
}
