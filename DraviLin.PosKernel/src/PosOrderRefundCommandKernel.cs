/*
 * Declares twin outcome sets, same members and numbers, for order refunds and their operational
 * side.
 */
using DraviLin.Determinism;
using System.Text.Json;

namespace DraviLin.PosKernel;

public enum PosOrderRefundDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosOrderRefundOperationalDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
