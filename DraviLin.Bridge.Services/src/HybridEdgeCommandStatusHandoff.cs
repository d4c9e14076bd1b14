namespace DraviLin.Bridge.Services;

/// <summary>
/// The submission a client hands on with a command status: the receipt as observed and when. No
/// receipt, no submission.
/// </summary>
internal static class HybridEdgeCommandStatusHandoff
{
    internal static Submission? SubmissionOrDefault(object? receipt, DateTimeOffset? observedUtc)
        => receipt is null || observedUtc is null
            ? null
            : new Submission(receipt, observedUtc.Value);

    internal sealed record Submission(object Receipt, DateTimeOffset ObservedUtc);
}
