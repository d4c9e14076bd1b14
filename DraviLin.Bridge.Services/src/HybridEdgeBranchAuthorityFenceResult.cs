using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The outcome of asking the store to halt domain intake: the signed, recorded fence receipt, or
/// the disposition code that says why no fence was issued.
/// </summary>
internal sealed record HybridEdgeBranchAuthorityFenceResult(
    bool IsFenced,
    string Disposition,
    HybridEdgeBranchAuthorityFenceReceiptV1? Receipt)
{
    internal static HybridEdgeBranchAuthorityFenceResult Fenced(HybridEdgeBranchAuthorityFenceReceiptV1 receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return new(true, "domain_intake_fenced", receipt);
    }

    internal static HybridEdgeBranchAuthorityFenceResult Denied(string disposition) =>
        new(false, disposition, null);
}
