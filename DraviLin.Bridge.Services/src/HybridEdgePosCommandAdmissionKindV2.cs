/*
 * Admission kind of a POS command: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosCommandAdmissionKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
