/*
 * Fixes the integer values of fiscal basket statuses and of issue severities, where Blocking is 0
 * and Info is 2.
 */
using DraviLin.Determinism;
using System.Text.Json;

namespace DraviLin.PosKernel.Fiscal;

public enum PosFiscalBasketStatusV1
{
    Ready = 0,
    AwaitingPayment = 1,
    NotRequired = 2,
    Blocked = 3,
    Rejected = 4
}

public enum PosFiscalBasketIssueSeverityV1
{
    Blocking = 0,
    Warning = 1,
    Info = 2
}
