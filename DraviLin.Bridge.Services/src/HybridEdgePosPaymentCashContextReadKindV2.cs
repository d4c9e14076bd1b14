/*
 * Result of reading a payment cash context, numbered from 1. Pending is its one kind beyond
 * available, forbidden, conflict and unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentCashContextReadKindV2
{
    Available = 1,
    Forbidden,
    Conflict,
    Unavailable,
    Pending,
}
