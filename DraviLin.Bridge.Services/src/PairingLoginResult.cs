/*
 * Mutable outcome of a pairing login: a success flag, an optional device token, business identity
 * and an error message.
 */
namespace DraviLin.Bridge.Services;

public class PairingLoginResult
{
    public bool Success { get; set; }
    public string? DeviceToken { get; set; }
    public int? BusinessId { get; set; }
    public string? BusinessName { get; set; }
    public string? ErrorMessage { get; set; }
}
