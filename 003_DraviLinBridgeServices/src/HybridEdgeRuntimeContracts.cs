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
