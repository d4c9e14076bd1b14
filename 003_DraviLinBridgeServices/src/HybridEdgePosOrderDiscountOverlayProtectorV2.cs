using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderDiscountOverlayProtectorV2
    : IHybridEdgePosOrderDiscountOverlayProtectorV2
{
    /// <summary>
    /// Changing this identifier or the domain string breaks matching with existing protected data.
    /// </summary>
    internal const string ProductionKeyId = "windows-dpapi-current-user-discount-overlay-v2";

    private const string ProtectionDomain = "DraviLin.HybridEdge.OrderDiscountOverlay.v2";
    private const int MaximumPayloadBytes = 64 * 1024;
    private const int MaximumProtectedBytes = 1024 * 1024 + 4096;

    public string KeyId => ProductionKeyId;

    private static byte[] CreateEntropy(
        HybridEdgePosOrderDiscountOverlayProtectionContextV2 context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The unit separator keeps fields apart; invariant culture keeps numbers identical on
        // every machine, so the same context always yields the same entropy.
        string material = string.Join(
            '\u001F',
            ProtectionDomain,
            context.OperationId,
            context.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.NodeId,
            context.OrderStableSyncId,
            context.LocalSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.CommandSha256,
            context.ResultSha256);

        byte[] bytes = Encoding.UTF8.GetBytes(material);
        try
        {
            // Hashing gives fixed 32-byte entropy regardless of identifier lengths.
            return SHA256.HashData(bytes);
        }
        finally
        {
            // The plain material is wiped even when hashing throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// One generic message for every failure; the cause travels only as the inner exception.
    /// </summary>
    private static HybridEdgePosOrderDiscountOverlayProtectionExceptionV2 CreateException(
        Exception? inner = null) =>
        new("The protected Hybrid Edge discount overlay is unavailable.", inner);
}

internal sealed class HybridEdgePosOrderDiscountOverlayProtectionExceptionV2 : CryptographicException
{
    public HybridEdgePosOrderDiscountOverlayProtectionExceptionV2(
        string message,
        Exception? inner) : base(message, inner)
    {
    }
}
