namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Availability check for the runtime.
    /// </summary>
    public interface IHybridEdgeRuntimeAvailability
    {
        /// <summary>
        /// Pass `publicationFenceAlreadyHeld` true when the caller already holds the fence, so this
        /// call does not take it again.
        /// </summary>
        Task<HybridEdgeRuntimeAvailability> GetAsync(
            CancellationToken cancellationToken = default,
            bool publicationFenceAlreadyHeld = false);

        /// <summary>
        /// The journaled command under this receipt id in the tenant and branch; null when none.
        /// </summary>
        internal Task<HybridEdgeRuntimeCommandStatus?> QueryCommandStatusAsync(
            string receiptId,
            string? tenantId,
            int? branchId);

        /// <summary>
        /// The journaled command under this exact operational identity in the tenant and branch.
        /// </summary>
        internal Task<HybridEdgeRuntimeCommandStatus?> QueryCommandStatusByOperationalIdentityAsync(
            HybridEdgeOperationalCommandStatusIdentityV6 identity,
            string tenantId,
            int? branchId);
    }

    /// <summary>
    /// Requests writer authority from the cloud for the given configuration.
    /// </summary>
    internal interface IHybridEdgeWriterAuthorityCloudClient
    {
        Task<HybridEdgeWriterAuthorityAcquisition> AcquireAsync(
            Configuration configuration,
            CancellationToken cancellationToken);
    }
}
