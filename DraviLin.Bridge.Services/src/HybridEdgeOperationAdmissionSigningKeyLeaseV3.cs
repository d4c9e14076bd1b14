using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exclusive process-local owner of one operation-admission private key.
/// Disposing the lease releases both the key handle and its owner.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionSigningKeyLeaseV3 : IDisposable
{
    private readonly IDisposable? _owner;
    private byte[] _activationReceiptCanonicalJsonUtf8;
    private bool _disposed;

    internal HybridEdgeOperationAdmissionSigningKeyLeaseV3(
        ECDsa signingKey,
        IDisposable? owner = null)
        : this(signingKey, activationReceipt: null,
            ReadOnlySpan<byte>.Empty, owner)
    {
    }

    /// <summary>
    /// The receipt bytes are copied, so later changes to the caller's buffer do not reach the
    /// lease.
    /// </summary>
    internal HybridEdgeOperationAdmissionSigningKeyLeaseV3(
        ECDsa signingKey,
        HybridEdgeOperationAdmissionKeyActivationReceiptV3? activationReceipt,
        ReadOnlySpan<byte> activationReceiptCanonicalJsonUtf8,
        IDisposable? owner = null)
    {
        SigningKey = signingKey ?? throw new ArgumentNullException(nameof(signingKey));
        ActivationReceipt = activationReceipt;
        _activationReceiptCanonicalJsonUtf8 =
            activationReceiptCanonicalJsonUtf8.ToArray();
        _owner = owner;
    }

    internal ECDsa SigningKey { get; }
    /// <summary>
    /// Recomputed from the key on every read; after Dispose the key is disposed and this is not
    /// expected to work.
    /// </summary>
    internal string SigningKeyId =>
        EdgeBundleSignatureProtocolV1.ComputeKeyId(SigningKey);

    /// <summary>
    /// Exact v3 operation-admission identity bound by activation when present.
    /// Leases without an activation receipt return the default.
    /// </summary>
    internal long KeyGeneration => ActivationReceipt?.KeyGeneration ?? 0L;
    /// <summary>
    /// Empty string, not null, when there is no receipt, matching the 0 default of KeyGeneration.
    /// </summary>
    internal string ClockEpochId =>
        ActivationReceipt?.ClockEpochId ?? "";
    internal string GenesisAdmissionRecordSha256 =>
        ActivationReceipt?.GenesisAdmissionRecordSha256 ?? "";
    internal HybridEdgeOperationAdmissionKeyActivationReceiptV3?
        ActivationReceipt { get; }
    /// <summary>
    /// Canonical activation receipt bytes. A defensive copy is exposed so
    /// callers cannot mutate the lease's material.
    /// </summary>
    internal byte[] ActivationReceiptCanonicalJsonUtf8 =>
        _activationReceiptCanonicalJsonUtf8.ToArray();

    /// <summary>
    /// The _disposed flag makes repeat calls no-ops so the owner is never disposed twice.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The key is disposed before the owner, which may be what backs the key handle.
        SigningKey.Dispose();
        _owner?.Dispose();
        // The stored receipt bytes are zeroed, then replaced with an empty array so later reads
        // return an empty copy.
        CryptographicOperations.ZeroMemory(_activationReceiptCanonicalJsonUtf8);
        _activationReceiptCanonicalJsonUtf8 = Array.Empty<byte>();
    }
}
