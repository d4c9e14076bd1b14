/*
 * Seals and opens an overlay authority proof payload, binding the sealed bytes to a context record
 * of authority identity fields. Protect and Unprotect each hash the context into SHA-256 entropy.
 * They pass that entropy with the payload to Windows DPAPI under the current user, or to
 * BridgeFileKeySecretProtector.Instance when not on Windows. Both bound-check input and output
 * sizes and zero the entropy afterwards. CryptographicExceptions from the sealing call and every
 * size rejection surface as one exception type with a fixed message.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Unprotect must receive a context equal field for field to the one given to Protect, because the
/// context feeds the entropy the seal is bound to.
/// </summary>
internal interface
    IHybridEdgeAggregateOverlayAuthorityProofProtectorV2
{
    string KeyId { get; }

    byte[] Protect(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        byte[] plaintext);

    byte[] Unprotect(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        byte[] protectedPayload);
}

/// <summary>
/// All 19 fields, in declaration order, are joined into the entropy, so changing any value or
/// reordering the join gives different entropy than the payload was sealed with.
/// </summary>
internal sealed record
    HybridEdgeAggregateOverlayAuthorityProofContextV2(
        string GenerationId,
        int BusinessId,
        string NodeId,
        string BundleType,
        string PayloadSha256,
        string ResponseSha256,
        string SigningKeyId,
        long? BranchId,
        string DeviceId,
        string UserId,
        string UserScopeSha256,
        int RoleVersion,
        int ContractVersion,
        string SnapshotVersion,
        string IssuedAtUtc,
        string FreshUntilUtc,
        string StaleUntilUtc,
        string ETag,
        string VerifiedAtUtc);

/// <summary>
///     Windows DPAPI protector for one overlay authority proof plaintext,
///     keyed to the current operating-system user.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class
    HybridEdgeAggregateOverlayAuthorityProofProtectorV2
    : IHybridEdgeAggregateOverlayAuthorityProofProtectorV2
{
    /// <summary>
    /// Constant returned by KeyId whichever sealing path runs.
    /// </summary>
    internal const string ProductionKeyId =
        "windows-dpapi-current-user-overlay-authority-proof-v2";

    /// <summary>
    /// 16 MiB plus 64 KiB, i.e. 16,842,752 bytes; Protect rejects larger input and Unprotect
    /// rejects larger output.
    /// </summary>
    internal const int MaximumPlaintextBytes = 16 * 1_024 * 1_024 + 65_536;
    /// <summary>
    /// Allows 4,096 bytes of sealing overhead above the plaintext cap, giving 16,846,848; it bounds
    /// both the output of Protect and the input of Unprotect.
    /// </summary>
    private const int MaximumProtectedBytes = MaximumPlaintextBytes + 4_096;
    /// <summary>
    /// First element of the entropy string, so entropy built here differs from entropy built
    /// elsewhere from the same field values.
    /// </summary>
    private const string Domain =
        "DraviLin.HybridEdge.OverlayAuthorityProof.v2";

    public string KeyId => ProductionKeyId;

    /// <summary>
    /// Seals one authority proof under the current Windows user (DPAPI), with entropy bound to the
    /// whole authority identity. Outside Windows the file-key stand-in seals instead.
    /// </summary>
    public byte[] Protect(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // Empty plaintext is rejected along with oversize plaintext, both with the generic
        // protection exception rather than an argument exception.
        if (plaintext.Length is 0 or > MaximumPlaintextBytes)
            throw InvalidProtection();
        // Computed before the try, so a null context raises ArgumentNullException unwrapped and no
        // entropy buffer exists yet to zero.
        var entropy = Entropy(context);
        try
        {
            var sealedValue = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser)
                : BridgeFileKeySecretProtector.Instance.Protect(plaintext, entropy);
            if (sealedValue.Length is 0 or > MaximumProtectedBytes)
                throw InvalidProtection();
            return sealedValue;
        }
        catch (CryptographicException exception)
            when (exception is not HybridEdgeAggregateOverlayAuthorityProofProtectionExceptionV2)
        {
            // The filter stops the size-check exceptions thrown above from being wrapped a second
            // time, since that type also derives from CryptographicException.
            throw InvalidProtection(exception);
        }
        finally
        {
            // Entropy is not secret, but it is wiped on success and failure alike.
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    public byte[] Unprotect(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        byte[] protectedPayload)
    {
        ArgumentNullException.ThrowIfNull(protectedPayload);
        if (protectedPayload.Length is 0 or > MaximumProtectedBytes)
            throw InvalidProtection();
        var entropy = Entropy(context);
        try
        {
            var plaintext = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(protectedPayload, entropy, DataProtectionScope.CurrentUser)
                : BridgeFileKeySecretProtector.Instance.Unprotect(protectedPayload, entropy);
            // The decrypted buffer is wiped before an empty or oversize result is rejected, so
            // rejected plaintext does not stay in memory.
            if (plaintext.Length is 0 or > MaximumPlaintextBytes)
            {
                CryptographicOperations.ZeroMemory(plaintext);
                throw InvalidProtection();
            }
            return plaintext;
        }
        catch (CryptographicException exception)
            when (exception is not HybridEdgeAggregateOverlayAuthorityProofProtectionExceptionV2)
        {
            throw InvalidProtection(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>
    /// Example: a null BranchId contributes the literal text "null" while 0 contributes "0", so the
    /// two give different entropy; a null string field joins as an empty string. The U+001F-joined
    /// string is UTF-8 encoded and hashed to a 32-byte digest, and the encoded bytes are zeroed
    /// afterwards.
    /// </summary>
    private static byte[] Entropy(
        HybridEdgeAggregateOverlayAuthorityProofContextV2
            context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Entropy is not a secret. Include every identity that authorizes the
        // protected payload so that a ciphertext cannot be relocated to
        // another kiosk, branch, user, domain/contract, or receipt.
        string canonical = string.Join(
            '\u001f',
            Domain,
            context.GenerationId,
            context.BusinessId.ToString(CultureInfo.InvariantCulture),
            context.NodeId,
            context.BundleType,
            context.PayloadSha256,
            context.ResponseSha256,
            context.SigningKeyId,
            context.BranchId?.ToString(
                CultureInfo.InvariantCulture) ?? "null",
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion.ToString(
                CultureInfo.InvariantCulture),
            context.ContractVersion.ToString(
                CultureInfo.InvariantCulture),
            context.SnapshotVersion,
            context.IssuedAtUtc,
            context.FreshUntilUtc,
            context.StaleUntilUtc,
            context.ETag,
            context.VerifiedAtUtc);
        byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonical);
        try
        {
            return SHA256.HashData(canonicalBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Every rejection carries the same message; the underlying cause, when there is one, is kept
    /// only as the inner exception.
    /// </summary>
    private static
        HybridEdgeAggregateOverlayAuthorityProofProtectionExceptionV2
        InvalidProtection(Exception? inner = null)
        => new(
            "The overlay authority proof is unavailable.",
            inner);
}

/// <summary>
/// Derives from CryptographicException, so handlers catching that base type also catch protection
/// failures.
/// </summary>
internal sealed class
    HybridEdgeAggregateOverlayAuthorityProofProtectionExceptionV2
    : CryptographicException
{
    public HybridEdgeAggregateOverlayAuthorityProofProtectionExceptionV2(
        string message,
        Exception? inner)
        : base(message, inner)
    {
    }
}
