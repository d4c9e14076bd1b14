namespace DraviLin.Bridge.Services;

/// <summary>
/// Create is the default value, so always set the kind explicitly.
/// </summary>
enum HybridEdgeOwnLocalCurrentPaymentKindV1
{
    Create,
    Reversal,
    Stop,
    // A create or reversal row that is ready to fold.
    ApplyReady = Create,
    ReversalApplyReady = Reversal,
}
