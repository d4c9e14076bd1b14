/*
 * Declares the guest-count change request, the signed order snapshot it is judged against, and the
 * result record, plus the rejection codes and their user-facing messages. A result echoes the
 * previous and resulting order version and guest count, and its three hashes are nullable, so a
 * failed evaluation can still be reported.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.PosKernel;

public sealed record PosOrderGuestCountCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    int? GuestCount);

public sealed record PosOrderGuestCountSnapshot(
    PosOpenOrderSnapshot Order,
    int? CurrentGuestCount);

/// <summary>
/// Both previous and resulting values are carried, so a caller can see whether the count changed
/// without comparing to its own copy.
/// </summary>
public sealed record PosOrderGuestCountResult(
    PosOrderGuestCountDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    string? OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    int? PreviousGuestCount,
    int? ResultingGuestCount,
    PosOpenOrderSnapshot? ResultingOrder = null);

public static class PosOrderGuestCountRejections
{
    public const string OrderClosed = "guest-count-order-closed";
    public const string OutOfRange = "guest-count-out-of-range";
    public const string OrderChanged = "guest-count-order-changed";

    /// <summary>
    /// Each known code maps to its own user-facing text, and any other code, including one unknown
    /// here, gets the generic retry message.
    /// </summary>
    public static string Message(string code) => code switch
    {
        OrderClosed => "Kapanmış hesabın kişi sayısı değiştirilemez.",
        OutOfRange => "Kişi sayısı 1 ile 99 arasında olmalı.",
        OrderChanged => "Hesap bu arada değişti; ekranı yenileyip yeniden deneyin.",
        _ => "Kişi sayısı kaydedilemedi; ekranı yenileyip yeniden deneyin.",
    };
}
