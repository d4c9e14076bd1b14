/*
 * Holds the guest-count command's identifiers, version strings and count limits, and its
 * accept-or-reject outcome.
 */
namespace DraviLin.PosKernel;

public static class PosOrderGuestCountContract
{
    public const string CommandType = "order.guest-count-set";
    public const int CommandContractVersion = 1;
    public const string ContractVersion = "pos-order-guest-count-v1";
    public const string EngineVersion = "pos-order-guest-count-kernel-v1";

    /// <summary>
    /// The two limits give the range ends 1 and 99 for a guest count.
    /// </summary>
    public const int MinimumGuestCount = 1;
    public const int MaximumGuestCount = 99;
}

public enum PosOrderGuestCountDisposition
{
    Accepted = 0,
    Rejected = 1,
}
