namespace DraviLin.PosKernel.EdgeAdapter;

internal enum TrustedCanonicalPayloadDigestStatus { Valid, InvalidExpectedDigest, PayloadMismatch }

public enum PosOrderRefundIntentRuntimeDisposition
{
    Accepted,
    Rejected,
    RequiresOnline
}

/// <summary>
/// Cancellation batches have no requires-online outcome, unlike refund intents.
/// </summary>
public enum PosFullOrderCancellationBatchDisposition
{
    Accepted,
    Rejected
}
