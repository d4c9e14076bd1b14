namespace DraviLin.Shared.Constants;

// Logical collections of a platform ticket.
public static class OrderPlatformCollections
{
    /// <summary>
    /// These lowercase keys are stored as text, so renaming one breaks any data already saved.
    /// </summary>
    public const string Restaurant = "restaurant";
    public const string Platform = "platform";
    public const string CourierPays = "courier-pays";
    public const string Unknown = "unknown";
}
