namespace DraviLin.Bridge.Services;

/// <summary>
/// Host side of the offline product sold-out command: which requests it owns and how an intake
/// result maps to an HTTP answer.
/// </summary>
internal static class HybridEdgePosProductSoldOutHostAdapterV2
{
    internal const string OperationType = "catalog.product-sold-out-set";

    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
        => string.Equals(request.OperationType, OperationType, StringComparison.Ordinal);

    /// <summary>
    /// Client-caused refusals are terminal; anything not listed is a retryable 503.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase, bool Terminal) Resolve(
        HybridEdgePosProductSoldOutIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted", false);
        }

        return result.Reason switch
        {
            HybridEdgePosProductSoldOutIntakeResultV2.InvalidReason => (400, "Bad Request", true),
            HybridEdgePosProductSoldOutIntakeResultV2.PermissionDeniedReason => (403, "Forbidden", true),
            HybridEdgePosProductSoldOutIntakeResultV2.RequiresOnlineReason => (422, "Unprocessable Entity", true),
            "journal_conflict" => (409, "Conflict", true),
            _ => (503, "Service Unavailable", false),
        };
    }
}
