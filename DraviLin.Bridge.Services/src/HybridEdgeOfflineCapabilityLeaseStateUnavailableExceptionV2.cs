/*
 * An exception whose message is always the same fixed text, whatever failed underneath, with an
 * optional stage label and an optional wrapped cause.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Presence-neutral fail-closed failure for every V2 state-reader dependency.
/// </summary>
internal sealed class HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2 : Exception
{
    internal const string SafeMessage = "The protected V2 offline capability lease state is unavailable.";

    /// <summary>
    /// Stays "unspecified" unless the stage constructor sets it.
    /// </summary>
    internal string SafeStage { get; } = "unspecified";

    internal HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2()
        : base(SafeMessage)
    {
    }

    internal HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2(string safeStage)
        : base(SafeMessage)
    {
        SafeStage = safeStage;
    }

    internal HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2(Exception innerException)
        : base(SafeMessage, innerException)
    {
    }

    public override string ToString()
    {
        // The output leaves out the stage, the inner exception and the stack trace.
        return nameof(HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2) + ": " + SafeMessage;
    }
}
