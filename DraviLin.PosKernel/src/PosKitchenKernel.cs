/*
 * Declares outcome sets for order operational state, kitchen item ready/undo actions and table
 * state changes, plus the three table states; all three outcome sets share Accepted 0, Rejected 1,
 * RequiresOnline 2.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderOperationalStateDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosKitchenItemWorkflowAction
{
    MarkReady = 0,
    UndoReady = 1,
}

public enum PosKitchenItemWorkflowDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosTableOperationalState
{
    Free = 0,
    Reserved = 1,
    Closed = 2,
}

public enum PosTableOperationalStateDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
