using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Additive v2 extension for orders that are cash movements rather than ordinary scaled SaleOrder rows.
/// It belongs only in the open order and its remote-checkout close request; the receipt projection and money side
/// remain the existing canonical v1 envelopes.
/// </summary>
public sealed record HybridEdgePosCashMovementTipV1
{
    public const string PropertyName = "tip";
    public HybridEdgePosCashMovementTipV1(string RecipientUserStableSyncId, string? OrderStableSyncId = null)
    {
        this.RecipientUserStableSyncId = RecipientUserStableSyncId;
        this.OrderStableSyncId = OrderStableSyncId;
    }

    /// <summary>The separate employee leaf; disjoint from the review's source inventory employee leaf.</summary>
    public string RecipientUserStableSyncId { get; init; }

    /// <summary>The synthetic cash-tip order's own id; never the payment's SourcePosOrderStableSyncId.</summary>
    public string? OrderStableSyncId { get; init; }

    public void Deconstruct(out string RecipientUserStableSyncId, out string? OrderStableSyncId)
    {
        RecipientUserStableSyncId = this.RecipientUserStableSyncId;
        OrderStableSyncId = this.OrderStableSyncId;
    }
}

/// <summary>
/// Additive context for the lazy three-operation shift hand-over. The Edge marks progress only after the canonical
/// v1 Cari journal and open envelopes are accepted. The review v1 envelope retains its source inventory employee.
/// </summary>
public sealed record HybridEdgePosCashShiftHandoverV1
{
    public const string PropertyName = "handover";
    public HybridEdgePosCashShiftHandoverV1(string FromCashShiftStableSyncId, decimal HandedOverAmount)
    {
        this.FromCashShiftStableSyncId = FromCashShiftStableSyncId;
        this.HandedOverAmount = HandedOverAmount;
    }

    public string FromCashShiftStableSyncId { get; init; }
    public decimal HandedOverAmount { get; init; }

    /// <summary>Deterministic pending opening for a known close operation, so a dropped close response retry keeps the same pair.</summary>
    public static string OpenOperationId(string closeOperationId)
    {
        // Only the hyphenated 36-character "D" form is accepted, and the all-zero UUID is
        // rejected, so every opening id derives from a real close id.
        if (!Guid.TryParseExact(closeOperationId, "D", out var close) || close == Guid.Empty)
            throw new ArgumentException("The hand-over close operation id must be a canonical UUID.", nameof(closeOperationId));

        // Hashing the re-formatted lowercase close id makes case variants of the same UUID yield
        // the same opening id.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
            "renbevex:cash-shift-handover-open:v1:" + close.ToString("D", CultureInfo.InvariantCulture)));
        // A UUID holds 16 bytes, so only the first half of the 32-byte digest is used.
        var value = bytes.AsSpan(0, 16).ToArray();
        // Guid(byte[]) reads the third group little-endian, so byte 7 is its high byte; its top
        // nibble becomes 5, the name-based SHA version marker.
        value[7] = (byte)((value[7] & 0x0F) | 0x50);
        // The top two bits of byte 8 are set to 10, the RFC 4122 variant, so the result reads as a
        // standard UUID.
        value[8] = (byte)((value[8] & 0x3F) | 0x80);
        return new Guid(value).ToString("D");
    }

    public void Deconstruct(out string FromCashShiftStableSyncId, out decimal HandedOverAmount)
    {
        FromCashShiftStableSyncId = this.FromCashShiftStableSyncId;
        HandedOverAmount = this.HandedOverAmount;
    }
}
