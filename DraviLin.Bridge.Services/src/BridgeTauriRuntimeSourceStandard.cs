/*
 * Declares two records that only carry data and have no behaviour of their own.
 */
using DraviLin.Edge;
using DraviLin.PosKernel;
namespace DraviLin.Bridge.Services;
internal sealed record HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1(HybridEdgeBundleAcquisitionRequest Request);
/// <summary>
/// Two instances are equal when the customer id, operation id and points all match.
/// </summary>
internal sealed record HybridEdgePosPaymentUnsentLoyaltySpendV1(
    int CustomerId,
    string OperationId,
    long Points);
