/*
 * Holds the outcome of materializing order lines: accepted lines, or a rejection code and message.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

// Either accepted lines, or a typed rejection (code + message).
internal sealed record PosOrderMenuMaterializationOutcome(
    ImmutableArray<PosOrderMenuLineMaterialization> Lines,
    string? RejectionCode,
    string? RejectionMessage)
{
    /// <summary>
    /// Only a null RejectionCode counts as accepted, even if a message is set.
    /// </summary>
    internal bool Accepted => RejectionCode is null;

    /// <summary>
    /// Rejections carry an empty, non-default array, so Lines can still be enumerated.
    /// </summary>
    internal static PosOrderMenuMaterializationOutcome Reject(string code, string message) =>
        new(ImmutableArray<PosOrderMenuLineMaterialization>.Empty, code, message);
}
