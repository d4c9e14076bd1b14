/*
 * Reads the stored operational identity snapshot and returns true only when none exists; it
 * returns null when a snapshot is found or the read fails.
 */
namespace DraviLin.Bridge.Services;
/// <summary>Proves an artifact-derived failure before any journal append.</summary>
internal static class HybridEdgePosPaymentNoCommitEvidenceV2
{
    internal static async Task<bool?> ObserveAsync(
        Func<CancellationToken,Task<HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot?>>read,
        CancellationToken cancellationToken,
        Action<Exception>? onUnavailable=null)
    {
        ArgumentNullException.ThrowIfNull(read);
        try
        {
            // A found snapshot gives null, not false, so callers never receive an explicit
            // "committed" answer from this method.
            return await read(cancellationToken).ConfigureAwait(false)is null?true:null;
        }
        catch(OperationCanceledException)
        {
            throw;
        }
        catch(Exception exception) when(exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            onUnavailable?.Invoke(exception);
            return null;
        }
    }
}
