namespace DraviLin.Shared.Models;

/// <summary>
/// Giden platform aksiyonu yaşam döngüsü:
/// Order → platformOrderStatus; Menu → platformMenuStatus; HESAP bildirimleri (Store…
/// CourierToggle) → platformAccountStatus.
/// </summary>
public static class PlatformOutboundActionStates
{
    public const string Pending = "Pending";
    public const string Sending = "Sending";
    public const string Sent = "Sent";
    public const string Failed = "Failed";
    public const string Skipped = "Skipped";

    /// <summary>
    /// Pending and Sending are the only non-terminal states; a row in any other state is finished
    /// and is not retried by state alone.
    /// </summary>
    public static bool IsTerminal(string state) =>
        state is Sent or Failed or Skipped;
}
