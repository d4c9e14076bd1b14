/*
 * Describes the outcome of one cloud register-open permit request as a batch plus flags. Each
 * factory sets at most one of IsSuccess, IsUnsupported, IsNonceRetired or IsServiceUnavailable,
 * and only Success carries a batch. ReasonCode is filled only by Unavailable, where it is
 * optional, and by ServiceUnavailable, where it is required.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
    bool IsSuccess,
    bool IsUnsupported,
    FullOfflineRegisterOpenPermitBatchV2? Batch,
    bool IsNonceRetired = false,
    bool IsServiceUnavailable = false,
    string? ReasonCode = null)
{
    internal static HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2 Success(
        FullOfflineRegisterOpenPermitBatchV2 batch)
    {
        return new HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
            true,
            false,
            batch);
    }

    /// <summary>
    /// Every flag stays false here, so the absence of IsServiceUnavailable is the only thing that
    /// separates this result from the 503 case.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2 Unavailable(
        string? reasonCode = null)
    {
        return new HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
            false,
            false,
            null,
            false,
            false,
            reasonCode);
    }

    internal static HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2 ServiceUnavailable(
        string reasonCode)
    {
        return new HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
            false,
            false,
            null,
            false,
            true,
            reasonCode);
    }

    internal static HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2 Unsupported()
    {
        return new HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
            false,
            true,
            null);
    }

    /// <summary>
    /// Relies on the positional order: the fourth argument is IsNonceRetired, and the later flags
    /// keep their false defaults.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2 NonceRetired()
    {
        return new HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2(
            false,
            false,
            null,
            true);
    }
}
