/*
 * Route chosen for a request before activation: pass through, health, issue or accept a discard
 * challenge, or reject.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePreActivationRecoveryRoute
{
    PassThrough,
    Health,
    IssueDiscardChallenge,
    AcceptDiscard,
    Reject,
}
