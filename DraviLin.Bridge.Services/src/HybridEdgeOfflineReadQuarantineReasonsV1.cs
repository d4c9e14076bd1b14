/*
 * Lowercase, hyphenated reason codes used when an offline read is quarantined. They cover moved
 * revisions or state, a missing base, acknowledged state that differs, an occupied table,
 * dependence on a quarantined operation, and unsupported or invalid local changes.
 */
namespace DraviLin.Bridge.Services;

static class HybridEdgeOfflineReadQuarantineReasonsV1
{
    /// <summary>
    /// The codes are plain string constants compared as text, so changing a value changes the code
    /// seen by every user of that constant.
    /// </summary>
    internal const string RevisionMoved = "revision-moved";
    internal const string BaseMissing = "base-missing";
    internal const string StateMoved = "state-moved";
    internal const string AcknowledgedStateDiffers = "acknowledged-state-differs";
    internal const string TableOccupied = "table-occupied";
    internal const string DependsOnQuarantined = "depends-on-quarantined-operation";
    internal const string UnsupportedChange = "unsupported-local-change";
    internal const string InvalidChange = "invalid-local-change";
}
