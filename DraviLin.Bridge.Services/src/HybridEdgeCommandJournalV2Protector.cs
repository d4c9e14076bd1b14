/*
 * Encrypts and decrypts Hybrid Edge V2 command journal payloads so that each blob is tied to a
 * context record of command identity, aggregate version, lease, epoch and hash fields. Protect and
 * Unprotect check the size bound and then share Transform. Transform derives a SHA-256 entropy
 * value from the context through CreateEntropy, then calls Windows DPAPI in CurrentUser scope, or
 * BridgeFileKeySecretProtector on other platforms. Cryptographic and platform failures are
 * rethrown as one exception type with a fixed message. Temporary buffers are zeroed once used.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Parent bağlamına ait, replay ve kimlik karışıklığına duyarlı Hybrid Edge V2 komut koruma bağlamı
/// </summary>
internal sealed record HybridEdgeCommandJournalV2ProtectionContext(
    string OperationId,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string AggregateType,
    string AggregateId,
    long ExpectedAggregateVersion,
    string PermissionLeaseId,
    long FencingEpoch,
    string CapabilityTokenSha256,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    string RequiredUserPermissionsSha256,
    string CommandSha256);

/// <summary>
/// V2 komut koruma anahtarı kullanılamıyor veya yetkisiz
/// </summary>
internal sealed class HybridEdgeCommandJournalV2ProtectionException : CryptographicException
{
    internal HybridEdgeCommandJournalV2ProtectionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Windows DPAPI CurrentUser + bağlama-bağımlı entropy kullanan V2 komut koruyucusu.
/// </summary>
internal sealed class HybridEdgeCommandJournalV2Protector : IHybridEdgeCommandJournalV2Protector
{
    internal const string ProductionKeyId = "windows-dpapi-current-user-command-v2";
    private const string ProtectionDomain = "DraviLin.HybridEdge.CommandJournal.v2";
    /// <summary>
    /// The limit is 1,052,672 bytes (1 MiB plus 4096). It is checked on the input of both Protect
    /// and Unprotect, and again on Transform's output.
    /// </summary>
    private const int MaximumProtectedBytes = 1024 * 1024 + 4096;

    /// <summary>
    /// The same identifier is returned on every platform, including where the file-key path does
    /// the sealing.
    /// </summary>
    public string KeyId
    {
        get { return ProductionKeyId; }
    }

    /// <summary>
    /// DPAPI (current user) with entropy bound to the command identity, so a blob decrypts only
    /// under the exact context it was written for.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeCommandJournalV2ProtectionContext context)
    {
        // Empty input is refused just like oversized input, and both raise the same generic
        // exception as a failed decryption.
        if (plaintext.IsEmpty || plaintext.Length > MaximumProtectedBytes)
        {
            throw CreateProtectionException();
        }
        return Transform(plaintext, context, protect: true);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeCommandJournalV2ProtectionContext context)
    {
        if (protectedValue.IsEmpty || protectedValue.Length > MaximumProtectedBytes)
        {
            throw CreateProtectionException();
        }
        return Transform(protectedValue, context, protect: false);
    }

    private static byte[] Transform(
        ReadOnlySpan<byte> input,
        HybridEdgeCommandJournalV2ProtectionContext context,
        bool protect)
    {
        byte[] entropy = CreateEntropy(context);
        // The span is copied because both back ends take byte arrays. The finally block zeroes
        // this copy so plaintext does not linger.
        byte[] copy = input.ToArray();
        try
        {
            // Outside Windows there is no DPAPI; the file-key stand-in seals with the same entropy.
            byte[] output = OperatingSystem.IsWindows()
                ? protect
                    ? ProtectedData.Protect(copy, entropy, DataProtectionScope.CurrentUser)
                    : ProtectedData.Unprotect(copy, entropy, DataProtectionScope.CurrentUser)
                : protect
                    ? BridgeFileKeySecretProtector.Instance.Protect(copy, entropy)
                    : BridgeFileKeySecretProtector.Instance.Unprotect(copy, entropy);
            // A rejected empty or oversized result is zeroed before throwing, so it does not stay
            // in memory.
            if (output.Length == 0 || output.Length > MaximumProtectedBytes)
            {
                CryptographicOperations.ZeroMemory(output);
                throw CreateProtectionException();
            }
            return output;
        }
        catch (Exception exception) when (
            exception is CryptographicException and not HybridEdgeCommandJournalV2ProtectionException
            or PlatformNotSupportedException)
        {
            // Only CryptographicException and PlatformNotSupportedException are wrapped. This type
            // is excluded so the exception thrown above is not wrapped twice. Other exceptions,
            // such as ArgumentNullException for a null context, pass through unchanged.
            throw CreateProtectionException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    private static byte[] CreateEntropy(HybridEdgeCommandJournalV2ProtectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The fields are joined with U+001F in a fixed order behind the domain string. Reordering
        // them, reformatting them or adding a field changes the entropy, and blobs written earlier
        // then fail to decrypt. Numbers use the invariant culture and Guids use the "D" format, so
        // BusinessId 1234 always becomes "1234" whatever the locale.
        var purpose = string.Join('\x1F', ProtectionDomain,
            context.OperationId, context.BusinessId.ToString(CultureInfo.InvariantCulture),
            context.NodeId, context.DeviceId, context.UserId, context.AggregateType, context.AggregateId,
            context.ExpectedAggregateVersion.ToString(CultureInfo.InvariantCulture),
            context.PermissionLeaseId, context.FencingEpoch.ToString(CultureInfo.InvariantCulture),
            context.CapabilityTokenSha256, context.CloudBridgeDeviceId.ToString("D"), context.BridgeTokenId.ToString("D"),
            context.ParentPrincipalLeaseId.ToString("D"), context.RequiredUserPermissionsSha256, context.CommandSha256);
        var payload = Encoding.UTF8.GetBytes(purpose);
        try
        {
            // Hashing turns the variable-length purpose string into a 32-byte entropy value. The
            // UTF-8 buffer is zeroed afterwards.
            return SHA256.HashData(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static HybridEdgeCommandJournalV2ProtectionException CreateProtectionException(Exception? innerException = null)
    {
        // Every failure carries the same message, so the text alone does not show whether the key
        // or the context was at fault.
        return new HybridEdgeCommandJournalV2ProtectionException("The protected Hybrid Edge V2 command is unavailable.", innerException);
    }
}
