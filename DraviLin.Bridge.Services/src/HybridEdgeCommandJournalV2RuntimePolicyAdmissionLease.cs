namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds a runtime-policy decision for the length of one append. Disposing it runs the release
/// the policy handed out, once.
/// </summary>
internal sealed class HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease : IAsyncDisposable
{
    private Func<ValueTask>? _release;

    internal HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease(
        HybridEdgeCommandJournalV2RuntimePolicyProof proof,
        Func<ValueTask>? release = null)
    {
        Proof = proof ?? throw new ArgumentNullException(nameof(proof));
        _release = release;
    }

    internal HybridEdgeCommandJournalV2RuntimePolicyProof Proof { get; }

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _release, null) is { } release
            ? release()
            : ValueTask.CompletedTask;
}
