/*
 * Seals and opens aggregate overlay payloads with the current Windows user's data protection, or
 * with the bridge file-key protector on other systems, binding each sealed value to a context
 * record. Protect and Unprotect both validate the context first and then derive entropy by hashing
 * every context field, so a value sealed under one context fails to open under a context that
 * differs in any field. Both directions enforce size limits on input and output. Cryptographic
 * failures surface as a single generic exception type, and temporary entropy and plaintext copies
 * are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Every field feeds the entropy, and ValidateContext constrains each one before any sealing or
/// opening happens.
/// </summary>
internal sealed record HybridEdgeAggregateOverlayProtectionContextV2(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    int BusinessId,
    string NodeId,
    string AggregateType,
    string AggregateId,
    string CommandType,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string CommandSha256,
    string ResultSha256,
    string PayloadKind,
    string PayloadSha256);

internal sealed class HybridEdgeAggregateOverlayProtectorV2 : IHybridEdgeAggregateOverlayProtectorV2
{
    internal const string ProductionKeyId = "windows-dpapi-current-user-aggregate-overlay-v2";
    internal const int MaximumPayloadBytes = 1024 * 1024;
    /// <summary>
    /// Sealed output may exceed the payload limit by at most 4096 bytes.
    /// </summary>
    internal const int MaximumProtectedBytes = 1024 * 1024 + 4096;

    private const string ProtectionDomain = "DraviLin.HybridEdge.AggregateOverlay.v2";

    public string KeyId => ProductionKeyId;

    /// <summary>
    /// Seals one overlay payload under the current Windows user (DPAPI), with entropy bound to
    /// every field of the context. Outside Windows the file-key stand-in seals instead.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeAggregateOverlayProtectionContextV2 context)
    {
        ValidateContext(context);
        if (plaintext.IsEmpty || plaintext.Length > MaximumPayloadBytes)
            throw CreateException();
        var entropy = CreateEntropy(context);
        // A copy is needed because both protectors take a byte array; the finally block wipes it.
        var buffer = plaintext.ToArray();
        try
        {
            var sealedValue = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(buffer, entropy, DataProtectionScope.CurrentUser)
                : BridgeFileKeySecretProtector.Instance.Protect(buffer, entropy);
            // An empty or oversized sealed result is rejected, so Unprotect's input limit also
            // holds for everything Protect returns.
            if (sealedValue.Length is 0 or > MaximumProtectedBytes)
                throw CreateException();
            return sealedValue;
        }
        catch (CryptographicException exception) when (exception is not HybridEdgeAggregateOverlayProtectionExceptionV2)
        {
            // The when filter lets this class's own exceptions, which derive from
            // CryptographicException, pass through unchanged instead of being wrapped a second
            // time.
            throw CreateException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeAggregateOverlayProtectionContextV2 context)
    {
        ValidateContext(context);
        if (protectedValue.IsEmpty || protectedValue.Length > MaximumProtectedBytes)
            throw CreateException();
        var entropy = CreateEntropy(context);
        try
        {
            var plaintext = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(protectedValue.ToArray(), entropy, DataProtectionScope.CurrentUser)
                : BridgeFileKeySecretProtector.Instance.Unprotect(protectedValue.ToArray(), entropy);
            if (plaintext.Length is 0 or > MaximumPayloadBytes)
            {
                // Rejected plaintext is wiped before the throw because no caller will ever receive
                // it.
                CryptographicOperations.ZeroMemory(plaintext);
                throw CreateException();
            }
            // The caller owns the returned plaintext and is responsible for clearing it.
            return plaintext;
        }
        catch (CryptographicException exception) when (exception is not HybridEdgeAggregateOverlayProtectionExceptionV2)
        {
            throw CreateException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    private static byte[] CreateEntropy(HybridEdgeAggregateOverlayProtectionContextV2 context)
    {
        // Fields are joined with the unit separator U+001F, which validated fields cannot contain,
        // since IsBounded rejects control characters and GUIDs and hex hashes never include them.
        // Invariant formatting keeps numbers like a LocalSequence of 1000 as "1000" regardless of
        // the current culture.
        string material = string.Join(
            '\u001f',
            ProtectionDomain,
            context.OperationId,
            context.ReceiptId,
            context.LocalSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.NodeId,
            context.AggregateType,
            context.AggregateId,
            context.CommandType,
            context.PreviousAggregateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.ResultingAggregateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.CommandSha256,
            context.ResultSha256,
            context.PayloadKind,
            context.PayloadSha256);
        byte[] bytes = Encoding.UTF8.GetBytes(material);
        try
        {
            // The 32-byte SHA-256 digest becomes the entropy, giving it a fixed length whatever
            // the field sizes.
            return SHA256.HashData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static void ValidateContext(HybridEdgeAggregateOverlayProtectionContextV2 context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The versions must advance by exactly one; for example, previous 4 requires resulting 5.
        // Capping previous below long.MaxValue keeps the +1 from overflowing.
        if (!IsCanonicalGuid(context.OperationId)
            || !IsBounded(context.ReceiptId, 128)
            || context.LocalSequence <= 0
            || context.BusinessId <= 0
            || !IsBounded(context.NodeId, 128)
            || !IsBounded(context.AggregateType, 64)
            || !IsBounded(context.AggregateId, 128)
            || !IsBounded(context.CommandType, 128)
            || context.PreviousAggregateVersion < 0
            || context.PreviousAggregateVersion >= long.MaxValue
            || context.ResultingAggregateVersion != context.PreviousAggregateVersion + 1
            || !IsSha256(context.CommandSha256)
            || !IsSha256(context.ResultSha256)
            || !IsBounded(context.PayloadKind, 128)
            || !IsSha256(context.PayloadSha256))
        {
            throw CreateException();
        }
    }

    private static bool IsCanonicalGuid(string value)
    {
        // Only lowercase hyphenated, non-empty GUIDs pass, because ToString("D") emits lowercase
        // and the ordinal comparison then rejects uppercase or braced input.
        return Guid.TryParseExact(value, "D", out Guid guid)
            && guid != Guid.Empty
            && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static bool IsBounded(string value, int maximum)
    {
        // A value passes only if it is non-blank, within the length cap, has no surrounding
        // whitespace, is in NFC form and contains no control characters, so each accepted string
        // yields a single UTF-8 encoding.
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximum
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.IsNormalized(NormalizationForm.FormC)
            && value.All(character => !char.IsControl(character));
    }

    private static bool IsSha256(string value)
    {
        // Requires exactly 64 lowercase hex characters; uppercase digests fail.
        return value is not null
            && value.Length == 64
            && value.All(character => (character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'));
    }

    private static HybridEdgeAggregateOverlayProtectionExceptionV2 CreateException(Exception? inner = null)
    {
        // Every failure carries the same message, and only wrapped cryptographic errors keep an
        // inner exception.
        return new HybridEdgeAggregateOverlayProtectionExceptionV2(
            "The protected Hybrid Edge aggregate overlay is unavailable.",
            inner);
    }
}

internal sealed class HybridEdgeAggregateOverlayProtectionExceptionV2 : CryptographicException
{
    public HybridEdgeAggregateOverlayProtectionExceptionV2(string message, Exception? inner)
        : base(message, inner)
    {
    }
}
