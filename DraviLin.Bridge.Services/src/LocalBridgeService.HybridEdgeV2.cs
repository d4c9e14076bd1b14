using System.Collections.Immutable;
namespace DraviLin.Bridge.Services;
internal sealed record HybridEdgeRegisterOpenPermitNonceReservationV2(
    Guid IssuanceNonce,
    int RequestedCount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// trustedNowUtc must be earlier than ExpiresAtUtc, so an expired reservation is not
    /// current. Both timestamps must be non-default with zero offset, and RequestedCount must be 1
    /// to 8.
    /// </summary>
    internal bool IsCurrent(DateTimeOffset trustedNowUtc)
        => IsValid
           && CreatedAtUtc <= trustedNowUtc
           && trustedNowUtc < ExpiresAtUtc;

    /// <summary>The same checks without the trusted time: a well-formed reservation.</summary>
    internal bool IsValid
        => IssuanceNonce != Guid.Empty
           && RequestedCount is > 0 and <= 8
           && CreatedAtUtc != default
           && CreatedAtUtc.Offset == TimeSpan.Zero
           && ExpiresAtUtc != default
           && ExpiresAtUtc.Offset == TimeSpan.Zero
           && CreatedAtUtc < ExpiresAtUtc;
}

/// <summary>
/// Result of a V2 offline register-open permit batch save.
/// </summary>
internal sealed record HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2(
    ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2> Permits,
    string Reason)
{
    /// <summary>
    /// These strings are the only Reason values the shown code defines.
    /// </summary>
    internal const string SavedReason = "register_open_permit_batch_saved";
    internal const string InvalidBatchReason = "register_open_permit_batch_invalid";
    internal const string DuplicatePermitReason = "register_open_permit_batch_duplicate";

    /// <summary>
    /// Refusals carry an empty permit array, so callers can read success from Reason alone.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2 Refused(string reason)
        => new(ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>.Empty, reason);
}
