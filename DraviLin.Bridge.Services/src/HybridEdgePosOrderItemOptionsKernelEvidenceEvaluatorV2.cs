/*
 * Checks a journaled order item-options replacement command against its four pinned,
 * signature-verified bundles and its offline permission lease, then replays it through the shared
 * POS options kernel to produce evidence hashes. The command's canonical JSON body must match the
 * command's aggregate id and expected version. The order it edits comes from the optional
 * current-order resolver when one exists and yields a snapshot, otherwise from the floor bundle.
 * For each line the kernel changed, an inventory reservation reconcile is derived and run, or an
 * already durable linked overlay is reused and rechecked. Every public path routes through one
 * core method, with or without a caller-owned SQLite connection and transaction.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;
/// <summary>
/// The overlay store and availability materializer are required; the current-order resolver is
/// optional and, when null, the floor bundle alone supplies the order being edited.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator, IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator { private HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver; private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _inventoryOverlayStore; private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _availabilityMaterializer;
 public HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2(HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 inventoryOverlayStore,HybridEdgePosInventoryLocalAvailabilityMaterializerV2 availabilityMaterializer,HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver=null){_currentOrderStateResolver=currentOrderStateResolver;_inventoryOverlayStore=inventoryOverlayStore??throw new ArgumentNullException(nameof(inventoryOverlayStore));_availabilityMaterializer=availabilityMaterializer??throw new ArgumentNullException(nameof(availabilityMaterializer));}
 /// <summary>
 /// Non-transactional entry point; only the evidence hashes are returned, and the overlays and
 /// source order in the exact evaluation are dropped.
 /// </summary>
 public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken) => (await EvaluateExactAsync(command,exactGenerations,offlineLeaseBinding,cancellationToken,surfaceDeliveryLock:false).ConfigureAwait(false)).Evidence;
 /// <summary>
 /// Transactional variant: every resolver, store and materializer read uses the caller's connection
 /// and transaction, so the evidence reflects uncommitted state in that transaction.
 /// </summary>
 public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(SqliteConnection connection,SqliteTransaction transaction,HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken) => (await EvaluateExactAsync(connection,transaction,command,exactGenerations,offlineLeaseBinding,cancellationToken).ConfigureAwait(false)).Evidence;
 /// <summary>
 /// Only this overload can set surfaceDeliveryLock, which turns a delivery edit-lock rejection into
 /// its own exception instead of the generic invalid-evidence error.
 /// </summary>
 internal ValueTask<HybridEdgePosOrderItemOptionsExactEvaluationV2> EvaluateExactAsync(HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken,bool surfaceDeliveryLock=false)
 { return EvaluateExactCoreAsync(null,null,command,exactGenerations,offlineLeaseBinding,cancellationToken,surfaceDeliveryLock); }
 internal ValueTask<HybridEdgePosOrderItemOptionsExactEvaluationV2> EvaluateExactAsync(SqliteConnection connection,SqliteTransaction transaction,HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken)
 { return EvaluateExactCoreAsync(connection,transaction,command,exactGenerations,offlineLeaseBinding,cancellationToken); }
 /// <summary>
 /// Connection and transaction must be supplied together or both omitted, and the transaction must
 /// belong to that connection. Expected failure types, including mapping and JSON errors, are
 /// rewrapped as InvalidDataException. Cancellation and InvalidDataException pass through
 /// unchanged.
 /// </summary>
 private async ValueTask<HybridEdgePosOrderItemOptionsExactEvaluationV2> EvaluateExactCoreAsync(SqliteConnection? connection,SqliteTransaction? transaction,HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken,bool surfaceDeliveryLock=false)
 { ArgumentNullException.ThrowIfNull(command);ArgumentNullException.ThrowIfNull(exactGenerations);ArgumentNullException.ThrowIfNull(offlineLeaseBinding);cancellationToken.ThrowIfCancellationRequested(); if((connection==null)!=(transaction==null)||(connection!=null&&transaction!.Connection!=connection)){throw Invalid();} var payload=Array.Empty<byte>(); try
 {
  // The descriptor and lease are checked before any bundle payload is parsed.
  HybridEdgePosCommandDescriptorV2 descriptor=RequireDescriptor(command);RequireLease(command,offlineLeaseBinding);
  // Bundle positions are fixed: index 0 is the bootstrap baseline, 1 the catalog, 2 the floor and
  // 3 inventory availability, following the descriptor's RequiredBundleTypes order.
  HybridEdgeCommandJournalV2ExactGeneration baseline=RequireGeneration(command,exactGenerations,descriptor.RequiredBundleTypes[0],0);
  HybridEdgeCommandJournalV2ExactGeneration catalog=RequireGeneration(command,exactGenerations,descriptor.RequiredBundleTypes[1],1);
  HybridEdgeCommandJournalV2ExactGeneration floor=RequireGeneration(command,exactGenerations,descriptor.RequiredBundleTypes[2],2);
  // The canonical payload buffer is held in a local so the finally block can zero it even when
  // parsing or validation throws.
  HybridEdgeCommandJournalV2ExactGeneration availability=RequireGeneration(command,exactGenerations,descriptor.RequiredBundleTypes[3],3);payload=command.GetCanonicalPayloadJsonUtf8();using var document=JsonDocument.Parse(payload);
  // The body must name the same order and expected version as the command envelope, so a body
  // cannot target an order other than the journaled aggregate.
  if(!HybridEdgePosOrderItemOptionsCommandV1.TryParse(document.RootElement,out var commandBody)||commandBody==null||commandBody.OrderStableSyncId!=command.AggregateId||commandBody.ExpectedOrderVersion!=command.ExpectedAggregateVersion){throw Invalid();}
  var bootstrap=PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(baseline.CanonicalPayloadUtf8,baseline.Pin.PayloadSha256,command.BusinessId,command.UserScopeSha256,command.RoleVersion);
  var catalogSnapshot=PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(catalog.CanonicalPayloadUtf8,catalog.Pin.PayloadSha256,command.BusinessId,command.UserScopeSha256,command.RoleVersion);
  // The resolver is called on the same connection path as the rest of the evaluation. A null
  // result falls through to the floor bundle on the next line.
  PosOpenOrderSnapshot? current=_currentOrderStateResolver==null?null:(connection==null?await _currentOrderStateResolver.ResolveAsync(command,exactGenerations,cancellationToken).ConfigureAwait(false):await _currentOrderStateResolver.ResolveAsync(connection,transaction!,command,exactGenerations,cancellationToken).ConfigureAwait(false));
  PosOpenOrderSnapshot? order=current??PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(floor.CanonicalPayloadUtf8,floor.Pin.PayloadSha256,command.BusinessId,command.UserScopeSha256,command.RoleVersion,commandBody.OrderStableSyncId).Order;
  // Branch is passed as null, matching the rule in RequireDescriptor that the command carries no
  // branch. The device id is normalized together with the node id before validation.
  var catalogProjection=HybridEdgeInventoryCatalogCache.ParseAndValidate(availability.CanonicalPayloadUtf8,command.BusinessId,null,command.NodeId,PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId,command.DeviceId),command.UserId,command.UserScopeSha256,command.RoleVersion);
  var optionsCommand=new PosOrderItemOptionsCommand(commandBody.OrderStableSyncId,commandBody.ExpectedOrderVersion,[.. commandBody.Items.Select(item=>new PosOrderItemOptionsLineCommand(item.OrderItemStableSyncId,item.OptionStableSyncIds,item.ExtraCharge))]);
  // The snapshot version passed to the kernel is a digest of all four pins, so any change to a
  // pinned bundle changes the kernel input.
  var options=PosOrderItemOptionsKernel.Replace(new PosKernelExecutionContext(command.BusinessId,null,command.NodeId,command.DeviceId,command.UserId,"pos-order-item-options-kernel-v1","pos-order-item-options-v1",SnapshotVersion(command.BundlePins),command.OperationId,command.IdempotencyKey,command.CreatedAtUtc,bootstrap.Policy,command.UserScopeSha256,command.RoleVersion),optionsCommand,order,catalogSnapshot);
  // Without surfaceDeliveryLock, the delivery lock rejection falls to the next check and becomes
  // the generic invalid-evidence error.
  if(surfaceDeliveryLock&&options.Disposition==PosOrderItemOptionsDisposition.Rejected&&options.RejectionCode=="delivery-item-edit-locked"){throw new HybridEdgePosOrderItemOptionsDeliveryLockedException();}
  // Evidence is only produced for an accepted result carrying both hashes and a resulting order.
  // The rejection code is recorded only when surfacing was requested.
  if(options.Disposition!=PosOrderItemOptionsDisposition.Accepted||options.KernelInputSha256==null||options.ResultSha256==null||options.ResultingOrder==null){if(surfaceDeliveryLock){HybridEdgeOperationRefusalCode.Record(options.RejectionCode);}throw Invalid();}
  // Reservation reconciliation uses the bootstrap and availability snapshot versions, not the
  // combined pin digest.
  var overlays=await EvaluateInventoryAsync(connection,transaction,command,options,bootstrap,catalogProjection,baseline.Pin.SnapshotVersion,availability.Pin.SnapshotVersion,cancellationToken).ConfigureAwait(false);
  // The returned order is the pre-edit snapshot the kernel was given, not options.ResultingOrder.
  return new(new HybridEdgeCommandKernelEvidenceV2(options.KernelInputSha256,options.ResultSha256),options,overlays,order);
 }
 catch (OperationCanceledException){throw;} catch(InvalidDataException){throw;}
 catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException or JsonException or KeyNotFoundException or PosBootstrapKernelSnapshotMappingException or PosFloorOpenOrderSnapshotMappingException){throw Invalid(ex);}
 finally { CryptographicOperations.ZeroMemory(payload);} }
 /// <summary>
 /// Produces exactly one overlay per changed line in kernel order. MoveToImmutable requires the
 /// builder to be full, and every iteration either adds one overlay or throws.
 /// </summary>
 private async Task<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> EvaluateInventoryAsync(SqliteConnection? connection,SqliteTransaction? transaction,HybridEdgeTypedPosCommandV2 command,PosOrderItemOptionsResult options,PosBootstrapKernelSnapshot bootstrap,PosInventoryOrderLifecycleCatalogPayloadV2 catalog,string bootstrapVersion,string inventoryVersion,CancellationToken cancellationToken)
 {
  // Effective component availability is materialized once and shared by every changed line.
  ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective=connection==null?await _availabilityMaterializer.MaterializeAsync(catalog,cancellationToken).ConfigureAwait(false):await _availabilityMaterializer.MaterializeAsync(connection,transaction,catalog,cancellationToken).ConfigureAwait(false);var overlays=ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(options.ChangedLines.Length);
  // Single throws if the changed line is missing from the resulting order or appears twice. The
  // core method turns that into invalid evidence.
  foreach(var changed in options.ChangedLines){var item=options.ResultingOrder.Items.Single(value=>value.OrderItemStableSyncId==changed.OrderItemStableSyncId);
   // Linked ids are derived from the parent operation, the item and the action, so a retry of the
   // same command derives the same linked operation and finds its durable record.
   string linkedOperation=HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(command.OperationId,item.OrderItemStableSyncId,"ReconcileReservation");
   string linkedIdempotency=HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(command.IdempotencyKey,item.OrderItemStableSyncId,"ReconcileReservation");
   // The catalog revision and expected lifecycle version set here are replaced by the with
   // expressions below before the payload is executed. Option ids are sorted ordinally, and a
   // missing product id fails the evaluation.
   var provisional=new HybridEdgePosInventoryOrderLifecyclePayloadV2("ReconcileReservation",null,item.Quantity,new('0',64),0,item.OrderItemStableSyncId,command.AggregateId,item.ProductStableSyncId??throw Invalid(),[.. item.SelectedOptions.Select(value=>value.OptionStableSyncId).Order(StringComparer.Ordinal)],0m,item.VariantStableSyncId);
   // A durable linked overlay means this line was already reconciled. It is rechecked against the
   // current item and reused instead of running the inventory kernel again.
   var durableLinked=connection==null?await _inventoryOverlayStore.ReadLinkedOperationAsync(command.BusinessId,command.NodeId,command.OperationId,linkedOperation,item.OrderItemStableSyncId,cancellationToken).ConfigureAwait(false):await _inventoryOverlayStore.ReadLinkedOperationAsync(connection,transaction,command.BusinessId,command.NodeId,command.OperationId,linkedOperation,item.OrderItemStableSyncId,cancellationToken).ConfigureAwait(false);if(durableLinked!=null){RequireExisting(command,item,linkedOperation,durableLinked.Overlay);overlays.Add(durableLinked.Overlay);continue;}
   var head=connection==null?await _inventoryOverlayStore.ReadHeadAsync(command.BusinessId,command.NodeId,item.OrderItemStableSyncId,cancellationToken).ConfigureAwait(false):await _inventoryOverlayStore.ReadHeadAsync(connection,transaction,command.BusinessId,command.NodeId,item.OrderItemStableSyncId,cancellationToken).ConfigureAwait(false);
   // The baseline must belong to this order, and its resulting lifecycle version must equal its
   // reservation's version. Otherwise the reservation chain is inconsistent and evaluation fails.
   var baseline=HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.ResolveCurrentLifecycleBaseline(catalog,head,command.AggregateId,item.OrderItemStableSyncId,options.ResultingOrder)??throw Invalid();if(!string.Equals(baseline.OrderStableSyncId,command.AggregateId,StringComparison.Ordinal)||baseline.ResultingLifecycleVersion!=baseline.Reservation.LifecycleVersion){throw Invalid();}
   // The mapped command is used only to choose the catalog snapshot. The executed command is
   // rebuilt on the next lines with that snapshot's revision.
   var adapterCommand=PosInventoryOrderLifecycleRuntimeAdapterV2.MapCommand(provisional with{ExpectedOrderItemLifecycleVersion=baseline.ResultingLifecycleVersion});var catalogSnapshot=PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(catalog,adapterCommand,baseline.Catalog);
   var availabilityReplacement=PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(catalog,catalogSnapshot,baseline.Reservation,effective,baseline.CatalogAvailability);
   var bundleCommand=provisional with{ExpectedCatalogRevisionSha256=catalogSnapshot.CatalogRevisionSha256,ExpectedOrderItemLifecycleVersion=baseline.ResultingLifecycleVersion};
   // Both revision and expected lifecycle version are now bound to the baseline. Anything other
   // than an accepted result with a reservation invalidates the evidence.
   var request=new PosInventoryOrderLifecycleRuntimeRequestV2(bootstrapVersion,inventoryVersion,linkedOperation,linkedIdempotency,command.CreatedAtUtc,bundleCommand,baseline.Reservation,null,null,availabilityReplacement,baseline.Catalog);var result=PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(request,bootstrap,catalog);if(result.Disposition!=PosInventoryOrderLifecycleDispositionV2.Accepted||result.ResultingReservation==null){throw Invalid();}
   overlays.Add(HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(command,linkedOperation,result,catalogSnapshot,availabilityReplacement));
  }return overlays.MoveToImmutable(); }
 /// <summary>
 /// Compares a reused overlay with the item as it stands after the options edit: identity fields,
 /// action, timestamp, quantity, product, variant and option ids. Options are compared as an
 /// ordinal-sorted sequence, the same ordering used when building the payload. Two null variants
 /// count as equal.
 /// </summary>
 private static void RequireExisting(HybridEdgeTypedPosCommandV2 command,PosOpenOrderItemSnapshot item,string linkedOperation,HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
 { if(overlay.BusinessId!=command.BusinessId||overlay.BranchId!=null||overlay.OperationStableSyncId!=linkedOperation||overlay.OrderStableSyncId!=command.AggregateId||overlay.OrderItemStableSyncId!=item.OrderItemStableSyncId||overlay.Action!=PosInventoryOrderLifecycleActionV2.ReconcileReservation.ToString()||overlay.OccurredAtUtc!=command.CreatedAtUtc||overlay.Reservation.DesiredOrderItemQuantity!=item.Quantity||!string.Equals(overlay.Catalog.Product.StableSyncId,item.ProductStableSyncId,StringComparison.Ordinal)||!string.Equals(overlay.Catalog.Variant?.StableSyncId,item.VariantStableSyncId,StringComparison.Ordinal)||!overlay.Catalog.SelectedOptions.Select(value=>value.StableSyncId).SequenceEqual(item.SelectedOptions.Select(value=>value.OptionStableSyncId).Order(StringComparer.Ordinal),StringComparer.Ordinal)){throw Invalid();} }
 /// <summary>
 /// The command's descriptor must be the exact registry instance, not just an equal one. The
 /// command must target an order, carry no branch and require CanCreateNewOrder.
 /// </summary>
 private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(HybridEdgeTypedPosCommandV2 command){var descriptor=HybridEdgePosCommandRegistryV2.Require("order.item-options-replaced",1,"pos-order-item-options-kernel-v1");if(!ReferenceEquals(command.Descriptor,descriptor)||command.AggregateType!="order"||command.BranchId.HasValue||command.RequiredPermission!="CanCreateNewOrder"){throw Invalid();}return descriptor;}
 /// <summary>
 /// Requires exactly four pins and four generations, with the pin at the given index naming the
 /// expected bundle type. The generation's pin must equal the command's pin, its envelope signature
 /// must be verified, and a fresh SHA-256 of its payload must match the pinned digest.
 /// </summary>
 private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet generations,string bundleType,int index){if(command.BundlePins.Length!=4||generations.Generations.Length!=4||command.BundlePins[index].BundleType!=bundleType){throw Invalid();}var generation=generations.Require(bundleType);if(!Equals(generation.Pin,command.BundlePins[index])||!generation.IsEnvelopeSignatureVerified||!FixedSha(Convert.ToHexStringLower(SHA256.HashData(generation.CanonicalPayloadUtf8.Span)),generation.Pin.PayloadSha256)){throw Invalid();}return generation;}
 /// <summary>
 /// Lease id, fencing epoch, the exact ordered permission list and that list's hash must all match
 /// the command. Argument and state errors from the permission helper become invalid evidence.
 /// </summary>
 private static void RequireLease(HybridEdgeTypedPosCommandV2 command,HybridEdgeOfflineCapabilityLeaseBinding lease){try{var permissions=HybridEdgeRequiredUserPermissionsV2.RequireExact(command.Descriptor,lease.RequiredUserPermissions,false);if(lease.LeaseId!=command.PermissionLeaseId||lease.FencingEpoch!=command.FencingEpoch||!permissions.SequenceEqual(lease.RequiredUserPermissions,StringComparer.Ordinal)||HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions)!=lease.RequiredUserPermissionsSha256){throw Invalid();}}catch(Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException){throw Invalid(ex);}}
 /// <summary>
 /// Both digests must be 64 characters. They are decoded to bytes before the constant-time
 /// comparison, so upper- and lower-case hex compare equal.
 /// </summary>
 private static bool FixedSha(string? left,string? right)=>left is{Length:64}&&right is{Length:64}&&CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left),Convert.FromHexString(right));
 /// <summary>
 /// Each pin becomes "type:version:sha", the lines are joined with newlines in pin order, and the
 /// result is hashed. Reordering the pins therefore changes the 64-character lowercase hex result,
 /// and the intermediate bytes are zeroed afterwards.
 /// </summary>
 private static string SnapshotVersion(ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins){var bytes=Encoding.UTF8.GetBytes(string.Join("\n",pins.Select(pin=>$"{pin.BundleType}:{pin.SnapshotVersion}:{pin.PayloadSha256}")));try{return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();}finally{CryptographicOperations.ZeroMemory(bytes);}}
 /// <summary>
 /// Every validation failure shares this single message. The triggering exception, when present, is
 /// kept as the inner exception.
 /// </summary>
 private static InvalidDataException Invalid(Exception? inner=null)=>new("The item-options shared-kernel evidence is invalid.",inner);
}
