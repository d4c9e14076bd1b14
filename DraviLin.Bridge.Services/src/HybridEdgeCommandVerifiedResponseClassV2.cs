/*
 * Public three-way class of a verified command response: applied or replayed, terminally rejected,
 * or deferred.
 */
namespace DraviLin.Bridge.Services;

public enum HybridEdgeCommandVerifiedResponseClassV2
{
    AppliedOrReplayed,
    TerminalRejected,
    Deferred
}
