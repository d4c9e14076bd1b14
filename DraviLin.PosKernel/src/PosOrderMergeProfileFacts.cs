/*
 * Holds customer identity and the active manual discount count.
 */
namespace DraviLin.PosKernel;

public sealed record PosOrderMergeProfileFacts(
    bool IsCustomerKnown,
    string CustomerStableSyncId,
    int ActiveManualDiscountCount);
