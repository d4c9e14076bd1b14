/*
 * Declares menu amendment outcomes and kinds, plus an assembly-internal line kind separating
 * normal, header and child lines.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderMenuAmendDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}

public enum PosOrderMenuAmendKind
{
    NewInstance = 0,
    Amendment = 1,
    Cancellation = 2,
}

internal enum PosOrderMenuLineKind
{
    Normal = 0,
    Header = 1,
    Child = 2,
}
