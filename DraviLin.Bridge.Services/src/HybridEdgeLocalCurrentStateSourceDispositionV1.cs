namespace DraviLin.Bridge.Services;

/// <summary>
/// Only VerifiedCurrentState is a usable source; the rest describe why it is not.
/// </summary>
enum HybridEdgeLocalCurrentStateSourceDispositionV1
{
    VerifiedCurrentState,
    Missing,
    Incomplete,
    MigrationPending,
    // Names the callers use for the same dispositions.
    Complete = VerifiedCurrentState,
    CompleteAndUnchanged = VerifiedCurrentState,
    CarriesAuthoritativeFacts = VerifiedCurrentState,
    Unavailable = Missing,
}
