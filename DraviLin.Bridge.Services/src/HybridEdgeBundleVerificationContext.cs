namespace DraviLin.Bridge.Services;

/// <summary>
/// What a caller expects of a signed edge bundle: its type, scope and the longest fresh and stale
/// lifetimes it accepts. The shift-read authorization and paired continuation open the cached
/// fallbacks past StaleUntilUtc.
/// </summary>
internal sealed record HybridEdgeBundleVerificationContext(
    string BundleType,
    long BusinessId,
    long? BranchId,
    string UserScopeSha256,
    int RoleVersion,
    TimeSpan MaximumFreshLifetime,
    TimeSpan MaximumStaleLifetime,
    HybridEdgeBundleShiftReadAuthorizationV1? ShiftReadAuthorization = null,
    bool RequireCompleteShiftReadAuthorization = false,
    bool AllowPairedLocalContinuation = false);
