namespace DraviLin.Bridge.Services;

/// <summary>
/// Diagnostic record of how campaign evidence was paired for one order: the versions the signed
/// floor and ledger carried, the own payments folded, the path taken and its outcome.
/// </summary>
internal sealed record HybridEdgeCampaignEvidencePairingV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string? FloorVersion,
    string? LedgerVersion,
    int OwnPayments,
    string Path,
    string? Outcome)
{
    /// <summary>
    /// Short reason for a failed attempt: the outcome of a pairing the exception carries, else
    /// "error:" and the exception type name.
    /// </summary>
    internal static string ReasonOf(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return HybridEdgeCampaignEvidenceRefusal.TryGet(exception, out var pairing) &&
               pairing.Outcome is { Length: > 0 } outcome
            ? outcome
            : "error:" + exception.GetType().Name;
    }
}
