/*
 * Result kinds of a technical conflict redispatch, with explicit numbers 0 to 5.
 * RedispatchAuthorized is 0, so it is also the default value.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeTechnicalConflictRedispatchResultKindV1
{
    RedispatchAuthorized = 0,
    NotFound = 1,
    PermissionDenied = 2,
    StaleConflict = 3,
    NotAppliedProofUnavailable = 4,
    AuthorityUnavailable = 5,
}
