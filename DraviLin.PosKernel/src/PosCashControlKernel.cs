/*
 * Declares cash movement and shift open/close outcome sets, both using Accepted 0, Rejected 1 and
 * RequiresOnline 2.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosCashMovementDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosCashShiftLifecycleOperation
{
    Open = 0,
    Close = 1,
}

public enum PosCashShiftLifecycleDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
