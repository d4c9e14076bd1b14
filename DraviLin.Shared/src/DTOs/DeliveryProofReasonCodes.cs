namespace DraviLin.Shared.DTOs;

// Fixed reasons for choosing a delivery proof other than a code.
public static class DeliveryProofReasonCodes
{
    public const string CustomerUnknown = "customer_unknown";
    public const string CustomerWrong = "customer_wrong";
    public const string NotTold = "not_told";
    public const string Other = "other";

    /// <summary>
    /// A note is expected mainly with Other. The limit matches the other courier note limits.
    /// </summary>
    public const int MaximumNoteLength = 500;
}
