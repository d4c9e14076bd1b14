/*
 * Declares the three outcomes of an order discount command.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderDiscountDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}
