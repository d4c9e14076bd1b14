namespace DraviLin.Shared.Constants;

// How the order gets to the customer.
public static class OrderPlatformFulfilments
{
    /// <summary>
    /// These are lowercase, hyphenated keys and must stay stable once stored.
    /// </summary>
    public const string PlatformCourier = "platform-courier";
    public const string OwnCourier = "own-courier";
    public const string Pickup = "pickup";
}
