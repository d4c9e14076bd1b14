using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosPaymentCreateLocalCurrentCommandKind
{
    Manual = 0,
    Cash = 1,
    CourierCollection = 2,
}

public enum PosPaymentLocalCurrentSourceKind
{
    Historical = 0,
    LocalAccepted = 1,
}

/// <summary>
/// Zero is Unknown, so a refund kind left at its default is not any known refund kind.
/// </summary>
public enum PosPaymentLocalCurrentRefundKind
{
    Unknown = 0,
    Payment = 1,
    Order = 2,
    Reversal = 3,
    Historical = 4,
    // An item return that paid money back; the name matches the stored refund kind it is read from.
    Item = 5,
}
