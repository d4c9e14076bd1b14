/*
 * Reports whether a profile identifier and command tuple hash exactly match one fixed profile name
 * and the hash constant from FullOfflineShiftAuthorityProfileV1.
 */
using System;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeFullOfflineCurrentProfile
{
    internal static bool HasExactTuple(string? profileId, string? commandTupleSha256)
    {
        // Ordinal comparison rejects any case or culture variant, and a null profileId gives false
        // because it never equals the literal.
        return string.Equals(
                profileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal)
            && string.Equals(
                commandTupleSha256,
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
                StringComparison.Ordinal);
    }
}
