/*
 * Intake kind of a POS order table merge: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderTableMergeIntakeKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
