/*
 * Result of appending to the local current payment journal: inserted, an exact duplicate, or a
 * conflict.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1
{
    Inserted,
    ExactDuplicate,
    Conflict
}
