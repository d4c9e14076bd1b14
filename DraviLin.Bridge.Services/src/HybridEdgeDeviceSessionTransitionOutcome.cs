/*
 * Result of a device session transition: applied, superseded, or blocked by a command that is not
 * yet terminal.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeDeviceSessionTransitionOutcome
{
    Applied,
    Superseded,
    BlockedByNonTerminalCommand
}
