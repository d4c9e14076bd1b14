namespace DraviLin.Shared.Enums;

// How a payment is actually taken, as opposed to how it is recorded.
public enum PaymentCollectionMode
{
    // Not collected in the app; paid online.
    OnlineOnly = 1,

    // An off-system terminal was used; only the outcome is recorded.
    ManualExternalRecord = 2,

    // An integrated provider drives the payment in the app.
    ProviderIntegrated = 3
}
