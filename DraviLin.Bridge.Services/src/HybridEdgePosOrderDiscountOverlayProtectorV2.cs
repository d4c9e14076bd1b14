/*
 * Encrypts and decrypts discount overlay payloads through a shared secret-protection service and
 * binds each result to a context by passing a SHA-256 hash of that context's fields as entropy.
 * Protect checks the plaintext size, copies it, encrypts it and checks the output size. Unprotect
 * checks the input size, decrypts it through HybridEdgeProtectedReadCache and checks the plaintext
 * size. Both wipe their temporary buffers and turn cryptographic, platform and invalid-operation
 * failures into one exception type with a generic message.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderDiscountOverlayProtectorV2
    : IHybridEdgePosOrderDiscountOverlayProtectorV2
{
    internal const string ProductionKeyId = "windows-dpapi-current-user-discount-overlay-v2";

    private const string ProtectionDomain = "DraviLin.HybridEdge.OrderDiscountOverlay.v2";
    private const int MaximumPayloadBytes = 64 * 1024;
    /// <summary>
    /// Protected values up to 1,052,672 bytes (1 MiB plus 4 KiB) are accepted, both as Protect
    /// output and as Unprotect input.
    /// </summary>
    private const int MaximumProtectedBytes = 1024 * 1024 + 4096;

    public string KeyId => ProductionKeyId;

    /// <summary>
    /// Protects at most 64 KiB under the current user's key, with entropy bound to the context.
    /// </summary>
    public byte[] Protect(
        ReadOnlySpan<byte> plaintext,
        HybridEdgePosOrderDiscountOverlayProtectionContextV2 context)
    {
        // Empty input is rejected, and so is anything over 65,536 bytes, before any entropy or key
        // work is done.
        if (plaintext.IsEmpty || plaintext.Length > MaximumPayloadBytes)
        {
            throw CreateException();
        }

        byte[] entropy = CreateEntropy(context);
        // The span is copied to an array so the protection call receives a byte[] and the copy can
        // be zeroed in finally.
        byte[] copy = plaintext.ToArray();
        try
        {
            byte[] protectedValue = BridgeSecretProtection.Current.Protect(copy, entropy);
            if (protectedValue.Length is 0 or > MaximumProtectedBytes)
            {
                throw CreateException();
            }
            return protectedValue;
        }
        catch (Exception exception) when (
            exception is CryptographicException or PlatformNotSupportedException or InvalidOperationException
            && exception is not HybridEdgePosOrderDiscountOverlayProtectionExceptionV2)
        {
            throw CreateException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>
    /// Reverses Protect for the same context; any other context, key or tampered value fails.
    /// </summary>
    public byte[] Unprotect(
        ReadOnlySpan<byte> protectedValue,
        HybridEdgePosOrderDiscountOverlayProtectionContextV2 context)
    {
        if (protectedValue.IsEmpty || protectedValue.Length > MaximumProtectedBytes)
        {
            throw CreateException();
        }

        byte[] entropy = CreateEntropy(context);
        try
        {
            byte[] plaintext = HybridEdgeProtectedReadCache.Unprotect(protectedValue, entropy);
            // Plaintext that is empty or over the limit is wiped before the throw, so it never
            // reaches the caller.
            if (plaintext.Length is 0 or > MaximumPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(plaintext);
                throw CreateException();
            }
            return plaintext;
        }
        catch (Exception exception) when (
            exception is CryptographicException or PlatformNotSupportedException or InvalidOperationException
            && exception is not HybridEdgePosOrderDiscountOverlayProtectionExceptionV2)
        {
            throw CreateException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    private static byte[] CreateEntropy(
        HybridEdgePosOrderDiscountOverlayProtectionContextV2 context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A fixed domain string comes first, and the fields follow, separated by U+001F. Numbers
        // use the invariant culture, so the same context gives the same entropy under any locale.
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
            // The hash gives 32 bytes of entropy whatever the field lengths.
            return SHA256.HashData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Every failure gets the same message, and the cause is kept only as the inner exception.
    /// </summary>
    private static HybridEdgePosOrderDiscountOverlayProtectionExceptionV2 CreateException(
        Exception? inner = null) =>
        new("The protected Hybrid Edge discount overlay is unavailable.", inner);
}

/// <summary>
/// Derives from CryptographicException, so handlers that catch that base type also catch these
/// failures.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountOverlayProtectionExceptionV2 : CryptographicException
{
    public HybridEdgePosOrderDiscountOverlayProtectionExceptionV2(
        string message,
        Exception? inner) : base(message, inner)
    {
    }
}
