/*
 * Outcome of one journal append, with an optional receipt, local sequence and result hash.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentPaymentJournalAppendResultV1(
    HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1 Outcome,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256)
{
    /// <summary>
    /// An exact duplicate counts as accepted just like an insert, so replaying an identical append
    /// is not an error. Conflict() leaves every optional field null.
    /// </summary>
    internal bool IsAccepted =>
        Outcome is HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Inserted or
            HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.ExactDuplicate;

    internal static HybridEdgeLocalCurrentPaymentJournalAppendResultV1 Conflict() =>
        new(
            HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Conflict,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null);
}
