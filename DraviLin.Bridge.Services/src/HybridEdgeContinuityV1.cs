namespace DraviLin.Bridge.Services;

/// <summary>
/// Marks a cash movement carried across a register lifecycle fence: its source is a cash-shift
/// lifecycle operation of an earlier register session, not a payment.
/// </summary>
internal static class HybridEdgeContinuityV1
{
    internal const string SourceKind = "cash-shift-lifecycle-continuity-v1";

    /// <summary>The command type that may source a continuity movement.</summary>
    internal const string LifecycleCommandType = "cash-shift.lifecycle";
}
