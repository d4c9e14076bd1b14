/*
 * Declares outcome sets for adding, cancelling and complimenting order items, with the
 * complimentary apply and undo action strings.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderItemAddDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}

public enum PosOrderItemCancelDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public static class PosOrderItemComplimentaryActions
{
    /// <summary>
    /// Lowercase, so a case-sensitive match against the campaign action "Apply" fails.
    /// </summary>
    public const string Apply = "apply";
    public const string Undo = "undo";
}

public enum PosOrderItemComplimentaryDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}
