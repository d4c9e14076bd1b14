namespace DraviLin.PosKernel;

/// <summary>
/// The user's POS-payment permission as read at the time of the order-discount write, frozen as
/// <see cref="HasPosPaymentAccess"/>.
/// </summary>
public sealed record PosOrderDiscountAuthoritySnapshot(bool HasPosPaymentAccess);
