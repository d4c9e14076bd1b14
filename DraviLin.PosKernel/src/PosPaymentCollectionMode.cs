/*
 * Declares the payment collection modes.
 */
namespace DraviLin.PosKernel;

public enum PosPaymentCollectionMode
{
    /// <summary>
    /// No member is 0, so default(PosPaymentCollectionMode) names none of these.
    /// </summary>
    OnlineOnly = 1,
    ManualExternalRecord = 2,
    ProviderIntegrated = 3
}
