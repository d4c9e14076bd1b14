/*
 * Declares customer account outcome sets: create and balance adjustment add an online-evaluation
 * outcome at 2, while transfer and transfer-reversal outcomes are only Accepted or Rejected; a
 * separate mode enum qualifies reversals.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Customers;

public enum PosCustomerCreateDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2
}

public enum PosCustomerBalanceAdjustmentDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2
}

public enum PosCustomerBalanceTransferDisposition
{
    Accepted = 0,
    Rejected = 1
}

public enum PosOrderCustomerAccountTransferReversalDisposition
{
    Accepted = 0,
    Rejected = 1
}

public enum PosOrderCustomerAccountTransferReversalMode
{
    FirstDecision = 0,
    BridgeAccepted = 1
}
