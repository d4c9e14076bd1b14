/*
 * Stores verified register-open authorities as protected files in one storage directory and reads
 * them back through the verifier. Each file name comes from a SHA-256 digest of the authority's
 * scope identity. SaveAsync first loads the current state file. If that holds a different
 * authority, it pins it to its own per-id file, then writes the new authority to its per-id file
 * and last replaces the latest-state file. Every read and write of a path holds a per-path
 * semaphore from a static table shared by all instances. Per-id files are write-once: writing one
 * again succeeds only with identical content.
 */
using DraviLin.Edge.Contracts.Transport;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Durable, DPAPI-protected retention for the exact identity and policy bindings accepted by the
/// offline register-open admission. Cloud remains the immutable policy source; this state is a
/// monotonic cryptographic receipt. A later revision/profile/token/device instance cannot overwrite it.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1
{
    /// <summary>
    /// The envelope limit is 96 KiB (98,304 bytes) and the ciphertext limit is 128 KiB (131,072
    /// bytes), so protection output somewhat larger than its input still passes the ciphertext
    /// check.
    /// </summary>
    private const int MaximumEnvelopeBytes = 96 * 1024;
    private const int MaximumCiphertextBytes = 128 * 1024;
    private const string FilePrefix = "hybrid-edge-full-offline-register-open-authority.v1.";
    private const string ProtectionDomain = "DraviLin.HybridEdge.FullOfflineRegisterOpenAuthorityState.v1";
    /// <summary>
    /// Throws on invalid UTF-8 and emits no byte-order mark, so encoded identity strings and paths
    /// are always the plain UTF-8 bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Static, so two store instances touching the same path share one gate. Keys compare
    /// case-insensitively, so paths differing only in letter case also share a gate. Nothing in
    /// this class removes entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _storageDirectory;
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 _verifier;

    internal HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1(
        string storageDirectory,
        HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 verifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        // Normalizing to a full path without a trailing separator lets GetStatePath compare it
        // directly with Path.GetDirectoryName of each built path.
        _storageDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageDirectory));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    internal async Task SaveAsync(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        cancellationToken.ThrowIfCancellationRequested();
        // The expectation is derived from the authority's own scope, so every path written here
        // belongs to that scope.
        var expectation = FromScope(authority.Scope);
        // The new authority's IssuedAtUtc serves as the verification time for the stored one. A
        // missing file or an authority that fails verification yields null, and the save continues
        // as a first write.
        var existing = await LoadAsync(expectation, authority.IssuedAtUtc, cancellationToken).ConfigureAwait(false);
        // A differing current authority is kept under its own id before the state file is
        // overwritten. If that id file already holds other content, the throw aborts the whole
        // save.
        if (existing is not null && existing.AuthorityId != authority.AuthorityId)
            await SaveAtPathAsync(existing, GetAuthorityPath(expectation, existing.AuthorityId), cancellationToken, immutable: true).ConfigureAwait(false);
        // The write-once per-id receipt is written before the state file, so a failure in the
        // later step still leaves the receipt on disk.
        await SaveAtPathAsync(authority, GetAuthorityPath(expectation, authority.AuthorityId), cancellationToken, immutable: true).ConfigureAwait(false);
        await SaveAtPathAsync(authority, GetStatePath(expectation), cancellationToken, immutable: false).ConfigureAwait(false);
    }

    // Durable per-authority receipts are retained while the mutable latest-state file reflects only the newest signed authority.
    private async Task SaveAtPathAsync(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        string path,
        CancellationToken cancellationToken,
        bool immutable = false)
    {
        var expectation = FromScope(authority.Scope);
        // Taken before any file access; released only in the finally block below, after the
        // buffers are zeroed.
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Starting from empty arrays lets the finally block zero all three buffers whichever step
        // throws.
        var envelope = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            envelope = authority.GetCanonicalEnvelopeUtf8();
            if (envelope.Length <= 0 || envelope.Length > MaximumEnvelopeBytes)
                throw new InvalidDataException("The protected register-open authority is invalid.");
            // The entropy binds the domain, the scope identity and this exact path, so the same
            // envelope stored at another path or under another scope is protected with different
            // entropy.
            entropy = CreateEntropy(expectation, path);
            // For write-once files, an existing file with the same envelope returns without
            // writing, which makes repeated saves idempotent. An existing file with a different
            // envelope throws.
            if (immutable && File.Exists(path))
            {
                EnsureRegularFile(path);
                var retainedCiphertext = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                var retainedEnvelope = Array.Empty<byte>();
                try
                {
                    if (retainedCiphertext.Length <= 0 || retainedCiphertext.Length > MaximumCiphertextBytes)
                        throw new InvalidDataException("The retained register-open authority is invalid.");
                    retainedEnvelope = HybridEdgeProtectedReadCache.Unprotect(retainedCiphertext, entropy);
                    // FixedTimeEquals also returns false when the lengths differ, so a shorter or
                    // longer retained envelope counts as a replacement attempt.
                    if (!CryptographicOperations.FixedTimeEquals(retainedEnvelope, envelope))
                        throw new InvalidDataException("A retained register-open authority cannot be replaced.");
                    return;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(retainedCiphertext);
                    CryptographicOperations.ZeroMemory(retainedEnvelope);
                }
            }
            ciphertext = BridgeSecretProtection.Current.Protect(envelope, entropy);
            if (ciphertext.Length <= 0 || ciphertext.Length > MaximumCiphertextBytes)
                throw new InvalidDataException("The protected register-open authority state is invalid.");
            // The ciphertext goes to a sibling ".pending" file and is then moved over the target.
            // The target is replaced by the move rather than rewritten in place.
            var pending = path + ".pending";
            await File.WriteAllBytesAsync(pending, ciphertext, cancellationToken).ConfigureAwait(false);
            EnsureRegularFile(pending);
            File.Move(pending, path, overwrite: true);
            EnsureRegularFile(path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelope);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
            gate.Release();
        }
    }

    internal async Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> LoadAsync(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
        => await LoadAtPathAsync(expectation, GetStatePath(expectation), trustedNowUtc, cancellationToken).ConfigureAwait(false);

    internal async Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> LoadByIdAsync(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        Guid authorityId,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // An empty id returns null without touching the disk.
        if (authorityId == Guid.Empty) return null;
        var authority = await LoadAtPathAsync(expectation, GetAuthorityPath(expectation, authorityId), trustedNowUtc, cancellationToken).ConfigureAwait(false);
        // Returns the authority only when the verified authority's id matches the id in the file
        // name it was read from.
        return authority?.AuthorityId == authorityId ? authority : null;
    }

    private async Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> LoadAtPathAsync(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        string path,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelope = Array.Empty<byte>();
        try
        {
            // A missing file means nothing is stored and returns null. Bad sizes throw, but a
            // verifier rejection also returns null.
            if (!File.Exists(path)) return null;
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (ciphertext.Length <= 0 || ciphertext.Length > MaximumCiphertextBytes)
                throw new InvalidDataException("The retained register-open authority is invalid.");
            entropy = CreateEntropy(expectation, path);
            envelope = HybridEdgeProtectedReadCache.Unprotect(ciphertext, entropy);
            if (envelope.Length <= 0 || envelope.Length > MaximumEnvelopeBytes)
                throw new InvalidDataException("The retained register-open authority is invalid.");
            // Verification uses the caller's expectation and time, so an expired or mismatched
            // stored authority reads as absent.
            return _verifier.Verify(envelope, expectation, trustedNowUtc) is { IsValid: true } verification ? verification.Authority : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelope);
            gate.Release();
        }
    }

    internal string GetStatePath(HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        var identityDigest = CreateIdentityDigest(expectation);
        try
        {
            // Yields the prefix, then 64 lowercase hex characters of the 32-byte digest, then
            // ".dat".
            var fileName = FilePrefix + Convert.ToHexStringLower(identityDigest) + ".dat";
            var path = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
            // Rejects any combined path whose parent is not exactly the storage directory.
            if (!string.Equals(Path.GetDirectoryName(path), _storageDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The register-open authority state path is invalid.");
            return path;
        }
        finally { CryptographicOperations.ZeroMemory(identityDigest); }
    }

    /// <summary>
    /// Appends "." plus the id as 32 hex digits without dashes plus ".permit" to the state path,
    /// e.g. "...&lt;64 hex&gt;.dat.&lt;32 hex&gt;.permit", so each receipt sits beside its state
    /// file.
    /// </summary>
    private string GetAuthorityPath(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        Guid authorityId) => GetStatePath(expectation) + "." + authorityId.ToString("N") + ".permit";

    /// <summary>
    /// Copies the scope fields positionally, so this order must stay aligned with the expectation
    /// constructor's parameters.
    /// </summary>
    private static HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 FromScope(
        FullOfflineRegisterOpenAuthorityScopeV1 scope)
        => new(
            scope.BusinessId,
            scope.UserId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.ParentPrincipalLeaseId,
            scope.RoleVersion,
            scope.SourceLifecycleLeaseId,
            scope.RegisterStableSyncId,
            scope.ReservedRegisterEpoch,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            scope.FullOfflineProfileId,
            scope.FullOfflineProfileTupleSha256);

    /// <summary>
    /// Returns a 32-byte SHA-256 over the domain, a zero byte, the identity digest, a zero byte and
    /// the full path bytes.
    /// </summary>
    private byte[] CreateEntropy(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        string path)
    {
        var identityDigest = CreateIdentityDigest(expectation);
        var pathBytes = StrictUtf8.GetBytes(Path.GetFullPath(path));
        var domain = StrictUtf8.GetBytes(ProtectionDomain);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(domain);
            hash.AppendData([0]);
            hash.AppendData(identityDigest);
            hash.AppendData([0]);
            hash.AppendData(pathBytes);
            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identityDigest);
            CryptographicOperations.ZeroMemory(pathBytes);
            CryptographicOperations.ZeroMemory(domain);
        }
    }

    /// <summary>
    /// The field order, the Guid "D" format and the encodings fix the digest. Any change alters
    /// file names and entropy, which leaves earlier files unreachable by these lookups.
    /// </summary>
    private static byte[] CreateIdentityDigest(HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
        {
            Write(writer, ProtectionDomain);
            writer.Write(value.BusinessId);
            // Guids become their 36-character dashed text before hashing.
            Write(writer, value.UserId.ToString("D"));
            Write(writer, value.NodeId);
            Write(writer, value.LocalDeviceId);
            Write(writer, value.CloudBridgeDeviceId.ToString("D"));
            Write(writer, value.BridgeTokenId.ToString("D"));
            Write(writer, value.ParentPrincipalLeaseId.ToString("D"));
            // Numeric fields use BinaryWriter's fixed-width little-endian form with no length
            // prefix.
            writer.Write(value.RoleVersion);
            Write(writer, value.SourceLifecycleLeaseId.ToString("D"));
            Write(writer, value.RegisterStableSyncId.ToString("D"));
            writer.Write(value.ReservedRegisterEpoch);
            writer.Write(value.DeviceSessionRevision);
            writer.Write(value.RuntimePolicyRevision);
            Write(writer, value.FullOfflineProfileId);
            Write(writer, value.FullOfflineProfileTupleSha256);
        }
        var data = stream.ToArray();
        try { return SHA256.HashData(data); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// Each string gets a 4-byte little-endian length prefix, e.g. "ab" becomes 02 00 00 00 61 62.
    /// This keeps "a"+"bc" distinct from "ab"+"c".
    /// </summary>
    private static void Write(BinaryWriter writer, string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        try
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void EnsureStorageDirectory()
    {
        // CreateDirectory does nothing if the directory exists. The check after it rejects a path
        // that turns out to be a file or a reparse point.
        Directory.CreateDirectory(_storageDirectory);
        var attributes = File.GetAttributes(_storageDirectory);
        if ((attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The register-open authority storage directory is invalid.");
    }

    /// <summary>
    /// Rejects directories and reparse points, such as symbolic links, at a state or pending path
    /// before it is read or replaced.
    /// </summary>
    private static void EnsureRegularFile(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The register-open authority state file is invalid.");
    }

    /// <summary>
    /// Keeps the storage path and any state out of logs and debugger views.
    /// </summary>
    public override string ToString()
        => "HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1 { Storage = [REDACTED], State = [PROTECTED] }";
}
