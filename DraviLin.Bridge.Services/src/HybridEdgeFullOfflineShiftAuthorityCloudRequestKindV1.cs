/*
 * Result kinds of a cloud request for full-offline shift authority: issued, unreachable or
 * rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1
{
    Issued,
    Unreachable,
    Rejected
}
