/*
 * Declares the seams around offline capability leases: reading the current parent authority, a
 * retention gate that hands out reservations keyed by lease, listing leases that still have
 * unresolved commands, and a hook that runs after a lease is persisted. A reservation is
 * IAsyncDisposable, so the holder releases it with await using or DisposeAsync once done.
 */
namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader
    {
        Task<HybridEdgeOfflineCapabilityCurrentParentAuthorityV2> ReadCurrentAsync(
            int businessId,
            int? branchId,
            Guid cloudBridgeDeviceId,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOfflineCapabilityLeaseRetentionGate
    {
        ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> ReserveSharedAsync(
            HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
            CancellationToken cancellationToken);

        ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> ReserveAsync(
            HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
            CancellationToken cancellationToken);

        /// <summary>
        /// Tests whether a key is held without reserving it, and the answer can change as soon as
        /// the call returns.
        /// </summary>
        bool IsHeld(HybridEdgeOfflineCapabilityLeaseRetentionGateKey key);
    }

    internal interface IHybridEdgeOfflineCapabilityLeaseRetentionReservation : IAsyncDisposable
    {
        HybridEdgeOfflineCapabilityLeaseRetentionGateKey Key { get; }

        /// <summary>
        /// Activate returns its own IDisposable, separate from the reservation's async disposal, so
        /// activation can end while the reservation is still kept.
        /// </summary>
        IDisposable Activate();
    }

    internal interface IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2
    {
        /// <summary>
        /// Returns lease ids as a set, so each id appears at most once.
        /// </summary>
        Task<IReadOnlySet<Guid>> ListUnresolvedOfflineCapabilityLeaseIdsAsync(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken = default);
    }

    internal interface IHybridEdgeOfflineCashActivationFaultInjectorV2
    {
        ValueTask AfterLeasePersistedAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken);
    }
}
