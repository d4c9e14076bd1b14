/*
 * Declares the three outcomes of an order item quantity command.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderItemQuantityDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}
