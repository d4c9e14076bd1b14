using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Seals the registration saga's stored values with Windows DPAPI (current user), bound to the
/// saga's scope and the value's purpose as entropy, so a value opens only in the row and column it
/// was written for. Outside Windows the file-key stand-in seals with the same entropy.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionRegistrationSagaProtectorV3 : IHybridEdgeOperationAdmissionRegistrationSagaProtectorV3
{
    internal const string ProductionKeyId = "windows-dpapi-current-user-admission-saga-v3";

    public string KeyId => ProductionKeyId;

    public byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3 context) =>
        Transform(plaintext, context, protect: true);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3 context) =>
        Transform(protectedValue, context, protect: false);

    private static byte[] Transform(
        ReadOnlySpan<byte> input,
        HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3 context,
        bool protect)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (input.IsEmpty)
        {
            throw new CryptographicException("An empty saga value cannot be protected.");
        }

        var entropy = context.ToAssociatedDataUtf8();
        var copy = input.ToArray();
        try
        {
            return OperatingSystem.IsWindows()
                ? protect
                    ? ProtectedData.Protect(copy, entropy, DataProtectionScope.CurrentUser)
                    : ProtectedData.Unprotect(copy, entropy, DataProtectionScope.CurrentUser)
                : protect
                    ? BridgeFileKeySecretProtector.Instance.Protect(copy, entropy)
                    : BridgeFileKeySecretProtector.Instance.Unprotect(copy, entropy);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
        }
    }
}
