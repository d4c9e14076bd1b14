/*
 * Immutable record pairing accepted, completed and restart-required flags with a reason, two
 * receipt identifiers and a lifecycle status.
 */
namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgeLegacyOperationDiscardResult(
        bool Accepted,
        bool Completed,
        bool RestartRequired,
        string Reason,
        string AuthorizationReceiptId,
        string CompletionReceiptId,
        string LifecycleStatus);
}
