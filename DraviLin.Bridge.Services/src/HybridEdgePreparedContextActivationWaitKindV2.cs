/*
 * Result of waiting for a prepared context to activate: active, rejected, or unavailable, numbered
 * from 1.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePreparedContextActivationWaitKindV2
{
    Active = 1,
    Rejected,
    Unavailable,
}
