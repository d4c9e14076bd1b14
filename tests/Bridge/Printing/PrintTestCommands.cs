/*
 * Builds the transactional write context that the command journal hands to its side effects for an
 * accepted "order.items-fired" command, so printing tests can drive those side effects without
 * going through the journal. The registered descriptor decides which bundle types get a pin. The
 * command, its pins and the offline lease all carry the same business, node, local device and user
 * scope. The lease shares the command's fencing epoch. Callers choose the node, order, epoch,
 * cloud device, duplicate flag and operation id; every other value is fixed.
 */
using System.Collections.Immutable;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.Printing;

/// <summary>
/// An accepted order command (items fired) as the command journal hands it to its transactional
/// side effects, with the offline lease it was accepted under.
/// </summary>
internal static class PrintTestCommands
{
    internal const string LocalDeviceId = "pos-device-1";
    internal const string PermissionLeaseId = "3d4e5f60-0000-4000-8000-00000000000b";
    internal const string Item = "1a2b3c4d-0000-4000-8000-000000000001";
    internal static readonly Guid UserId = Guid.Parse("2c3d4e5f-0000-4000-8000-00000000000a");
    /// <summary>
    /// Derived from UserId by the same hash the Bridge uses, and passed to both the pins and the
    /// command, so their user scopes match.
    /// </summary>
    internal static readonly string UserScope = EdgeUserScopeV1.ComputeSha256(UserId);
    internal static readonly DateTimeOffset CreatedAtUtc = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

    internal static HybridEdgeCommandJournalV2TransactionalWriteContext Context(
        string nodeId, string orderId, long fencingEpoch = 5, Guid? cloudBridgeDeviceId = null,
        bool duplicate = false, string? operationId = null)
    {
        // The descriptor is looked up by command type, version 1 and kernel name. Its
        // RequiredBundleTypes decide how many pins the command carries.
        var descriptor = HybridEdgePosCommandRegistryV2.Require("order.items-fired", 1, "pos-order-item-fire-kernel-v1");
        // One pin per required bundle type, each bound to the caller's node, the local device and
        // the user scope; the repeated-character strings fill the 64-character fields.
        var pins = descriptor.RequiredBundleTypes
            .Select(type => new HybridEdgeCommandDispatchBundlePinV2(
                type, PrintingBridge.BusinessId, null, UserScope, 3, nodeId, LocalDeviceId, new string('b', 64), "snap-1", new string('c', 64)))
            .ToImmutableArray();
        // A null operationId becomes a fresh "D"-format GUID. The idempotency key is new on every
        // call, so two contexts built here never share one. The payload fires the single Item, and
        // it repeats the order id and the value 4 that the command carries beside it.
        var command = HybridEdgeTypedPosCommandV2.Create(
            descriptor, operationId ?? Guid.NewGuid().ToString("D"), "idem-" + Guid.NewGuid().ToString("N"), PrintingBridge.BusinessId, null,
            nodeId, LocalDeviceId, UserId.ToString("D"), UserScope, 3, PermissionLeaseId, fencingEpoch, CreatedAtUtc, orderId, 4,
            new HybridEdgePosOrderItemFireCommandV1(orderId, 4, [Item]).CreateCanonicalPayload(), pins);
        // The lease is bound to PrintingBridge.DeviceId unless the caller passes another cloud
        // device, which yields a lease for a device the paired bridge did not bind.
        var lease = new HybridEdgeOfflineCapabilityLeaseBinding(
            "lease-1", fencingEpoch, new string('d', 64), cloudBridgeDeviceId ?? PrintingBridge.DeviceId,
            Guid.Parse("4e5f6071-0000-4000-8000-00000000000c"), Guid.Parse("5f607182-0000-4000-8000-00000000000d"),
            null!, [], new string('e', 64));
        // The duplicate flag reaches the context unchanged; the receipt id and the 1 beside it are
        // fixed.
        return new HybridEdgeCommandJournalV2TransactionalWriteContext(command, lease, "receipt-1", 1, duplicate);
    }
}
