/*
 * Stores verified register-open permits, one-time issuance nonce reservations and per-API
 * negotiation markers as encrypted files in one storage directory, each tied to a branch and
 * device identity. A batch is verified envelope by envelope before any file is written. Each
 * accepted permit is protected through BridgeSecretProtection with entropy built from an identity
 * digest, a domain string and the file's full path. The batch's nonce reservation is deleted only
 * after every permit has been written. Reads decrypt and verify each stored envelope again against
 * the current expectation. Each file read, write and delete goes through a process-wide semaphore
 * keyed by the file's path.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Branch-bound V2 register-open permit state.  Every stored envelope is checked by
/// <see cref="HybridEdgeFullOfflineRegisterOpenPermitVerifierV2"/> against the current
/// expectation before it can be used.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenPermitPoolV2
{
    /// <summary>
    /// Reservations expire this long after the trusted time at which they were created.
    /// ReadCurrentNonceReservationsAsync deletes expired ones on the next reservation attempt.
    /// </summary>
    private static readonly TimeSpan NonceReservationLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Throws on invalid UTF-16 instead of substituting replacement characters, so two different
    /// malformed strings can't encode to the same bytes; DecodeEnvelope relies on the throw to
    /// refuse such envelopes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Static, so every pool instance in the process shares one semaphore per file path. Keys
    /// ignore case, matching IsContainedPath. Entries are created on first use.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults give camelCase names. Property names must match exactly, and nesting deeper
    /// than 4 fails with a JsonException, which LoadNonceReservationAtPathAsync treats as an
    /// unreadable file.
    /// </summary>
    private static readonly JsonSerializerOptions NonceJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 4
    };
    /// <summary>
    /// 49,152 bytes, applied to the UTF-8 envelope both on input and after decryption.
    /// </summary>
    private const int MaximumEnvelopeBytes = 48 * 1024;
    /// <summary>
    /// 98,304 bytes. A stored file above this is treated as unreadable and is never passed to
    /// Unprotect.
    /// </summary>
    private const int MaximumCiphertextBytes = 96 * 1024;
    private const int MaximumNoncePlaintextBytes = 4 * 1024;
    /// <summary>
    /// Every managed file name starts with this, followed by the stable identity digest in hex and
    /// a dot (see GetStableFilePrefix).
    /// </summary>
    private const string FilePrefix = "hybrid-edge-full-offline-register-open-permit.v2.";
    private const string FileSuffix = ".dat";
    /// <summary>
    /// AtomicWriteAsync writes to the target name plus this suffix, then moves that file over the
    /// target.
    /// </summary>
    private const string PendingSuffix = ".pending";
    /// <summary>
    /// Each kind of file mixes its own domain into its entropy, so a permit, nonce or negotiation
    /// ciphertext is protected under different entropy from the other two kinds. This domain is
    /// also the first field of both identity digests.
    /// </summary>
    private const string PermitProtectionDomain = "DraviLin.HybridEdge.FullOfflineRegisterOpenPermitPool.v2";
    private const string NonceProtectionDomain = "DraviLin.HybridEdge.FullOfflineRegisterOpenPermitNoncePool.v2";
    private const string NegotiationProtectionDomain = "DraviLin.HybridEdge.FullOfflineRegisterOpenPermitNegotiation.v2";

    /// <summary>
    /// Full path with no trailing separator. IsContainedPath compares a file's parent directory
    /// against it exactly.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly HybridEdgeFullOfflineRegisterOpenPermitVerifierV2 _verifier;
    private readonly Func<bool>? _isSimpleTrustActive;

    internal HybridEdgeFullOfflineRegisterOpenPermitPoolV2(
        string storageDirectory,
        HybridEdgeFullOfflineRegisterOpenPermitVerifierV2 verifier,
        Func<bool>? isSimpleTrustActive = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        // Example: "C:\data\permits\" becomes "C:\data\permits", the same form
        // Path.GetDirectoryName returns for a file directly inside it.
        _storageDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageDirectory));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _isSimpleTrustActive = isSimpleTrustActive;
    }

    /// <summary>
    /// False when no delegate was given. The delegate is invoked on each read, and the result is
    /// passed to MatchesCurrentStableBranch.
    /// </summary>
    internal bool IsSimpleTrustActive => _isSimpleTrustActive?.Invoke() == true;

    /// <summary>
    /// Returns only the permits from SaveBatchWithReasonAsync and drops the reason, so the caller
    /// can't tell which refusal applied.
    /// </summary>
    internal async Task<ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>> SaveBatchAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        FullOfflineRegisterOpenPermitBatchV2 batch,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken,
        IHybridEdgeBundleClockVerifiedTimeObserver? verifiedTimeObserver = null)
    {
        return (await SaveBatchWithReasonAsync(
            expectation,
            batch,
            trustedNowUtc,
            cancellationToken,
            verifiedTimeObserver).ConfigureAwait(false)).Permits;
    }

    /// <summary>
    /// Verifies every envelope before writing anything, so a refusal is returned rather than thrown
    /// and leaves storage untouched. The expectation must carry the same issuance nonce as the
    /// batch, and the batch must hold 1 to 8 envelopes. After that, permits are written one by one
    /// and the nonce reservation is removed.
    /// </summary>
    internal async Task<HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2> SaveBatchWithReasonAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        FullOfflineRegisterOpenPermitBatchV2 batch,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken,
        IHybridEdgeBundleClockVerifiedTimeObserver? verifiedTimeObserver = null)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        ArgumentNullException.ThrowIfNull(batch);
        cancellationToken.ThrowIfCancellationRequested();
        if (!expectation.HasValidShape()
            || !expectation.IssuanceNonce.HasValue
            || batch.IssuanceNonce != expectation.IssuanceNonce.Value
            || batch.Envelopes.IsDefaultOrEmpty
            || batch.Envelopes.Length > 8)
        {
            return HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2.Refused(
                "register_open_permit_batch_invalid");
        }
        // Replaced by a verified time floor when the observer accepts one. The new value is kept
        // for every later envelope in the batch.
        var accumulatingTrustedNowUtc = trustedNowUtc;

        var verified = ImmutableArray.CreateBuilder<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>(
            batch.Envelopes.Length);
        // Within one batch no two permits may share the same nonce and ordinal, or the same
        // authority id. Either duplicate refuses the whole batch.
        var seenOrdinals = new HashSet<(Guid Nonce, int Ordinal)>();
        var seenAuthorities = new HashSet<Guid>();
        // A recovered batch is verified without the issuance nonce and the
        // issued branch state digest in the expectation.
        var batchExpectation = batch.IsRecovered
            ? expectation with { IssuanceNonce = null, IssuedBranchStateDigestSha256 = null }
            : expectation;
        foreach (var envelope in batch.Envelopes)
        {
            // Empty for null, oversize or unencodable text. The length check below then refuses it
            // as malformed.
            var rawEnvelope = DecodeEnvelope(envelope);
            try
            {
                // Example: 30,000 characters that each take two UTF-8 bytes pass DecodeEnvelope's
                // character limit of 49,152 but produce 60,000 bytes, so the envelope is refused
                // here.
                if (rawEnvelope.Length is <= 0 or > MaximumEnvelopeBytes)
                    return HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2.Refused(
                        "full_offline_register_open_permit_malformed_envelope");
                var result = _verifier.VerifyRetainedSourceLifecycleLease(
                    rawEnvelope,
                    batchExpectation,
                    accumulatingTrustedNowUtc);
                // Retries once only. If the verifier reports "not yet current" and supplies a
                // verified floor, the observer records the floor first and the envelope is checked
                // again at that time. Without an observer the refusal stands.
                if (!result.IsValid
                    && string.Equals(
                        result.Reason,
                        "full_offline_register_open_permit_not_yet_current",
                        StringComparison.Ordinal)
                    && result.VerifiedTimeFloorUtc is { } verifiedTimeFloorUtc
                    && verifiedTimeObserver is not null)
                {
                    await verifiedTimeObserver.ObserveVerifiedUtcAsync(
                        verifiedTimeFloorUtc,
                        cancellationToken).ConfigureAwait(false);
                    accumulatingTrustedNowUtc = verifiedTimeFloorUtc;
                    result = _verifier.VerifyRetainedSourceLifecycleLease(
                        rawEnvelope,
                        batchExpectation,
                        accumulatingTrustedNowUtc);
                }
                // Also refuses a result marked valid that carries no permit.
                if (result is not { IsValid: true, Permit: not null })
                    return HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2.Refused(result.Reason);
                if (!seenOrdinals.Add((result.Permit.Permit.IssuanceNonce, result.Permit.PermitOrdinal))
                    || !seenAuthorities.Add(result.Permit.AuthorityId))
                    return HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2.Refused(
                        "register_open_permit_batch_duplicate");
                verified.Add(result.Permit);
            }
            finally
            {
                // Runs on every exit, including the early refusals inside the try.
                CryptographicOperations.ZeroMemory(rawEnvelope);
            }
        }

        // Runs only after all envelopes pass. Creates the directory if needed and throws unless it
        // is a real directory.
        EnsureStorageDirectory();
        // Writes run in order. If one throws, permits already written stay on disk and the nonce
        // reservation is kept.
        foreach (var permit in verified)
        {
            await SavePermitAsync(expectation, permit, cancellationToken).ConfigureAwait(false);
        }

        // Consume only after the complete accepted batch is durable.
        await DeleteNonceReservationAsync(
            expectation,
            expectation.IssuanceNonce.Value,
            cancellationToken).ConfigureAwait(false);
        return new HybridEdgeFullOfflineRegisterOpenPermitSaveResultV2(
            verified.ToImmutable(),
            "register_open_permit_batch_saved");
    }

    /// <summary>
    /// Returns stored permits the verifier still accepts at trustedNowUtc, one per authority id. An
    /// empty result covers three cases: nothing is stored, the branch doesn't match, or payloads
    /// conflict.
    /// </summary>
    internal async Task<ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>> ReadCandidatesAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        ArgumentNullException.ThrowIfNull(currentBranchState);
        cancellationToken.ThrowIfCancellationRequested();
        if (!expectation.MatchesCurrentStableBranch(currentBranchState, trustedNowUtc, IsSimpleTrustActive)
            || !Directory.Exists(_storageDirectory))
        {
            return [];
        }
        // Throws InvalidDataException if the path is a reparse point or not a directory, instead
        // of returning empty.
        EnsureExistingStorageDirectory();

        var builder = ImmutableArray.CreateBuilder<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>();
        // Lists files by the stable prefix, so permits written under other lease ids of the same
        // stable identity are loaded too. Each is decrypted with entropy from its own path and
        // then verified against this expectation.
        foreach (var path in EnumeratePermitPaths(expectation))
        {
            var permit = await LoadPermitAtPathAsync(
                expectation,
                path,
                trustedNowUtc,
                cancellationToken).ConfigureAwait(false);
            if (permit is not null)
                builder.Add(permit);
        }
        // If any authority id has stored permits with different payload digests, the whole result
        // is empty. Example: two files for authority A with digest d1 and one for B give [A, B]; a
        // third file for A with digest d2 gives [].
        var groups = builder.GroupBy(static permit => permit.AuthorityId).ToArray();
        if (groups.Any(static group => group
            .Select(static permit => permit.PayloadSha256)
            .Distinct(StringComparer.Ordinal)
            .Count() != 1))
            return [];
        // Within a group all payload digests agree, so taking the first is enough.
        return groups
            .Select(static group => group.First())
            .OrderBy(static permit => permit.PermitOrdinal)
            .ThenBy(static permit => permit.IssuedAtUtc)
            .ToImmutableArray();
    }

    internal async Task<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2?> FindByIdAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        Guid permitId,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        if (permitId == Guid.Empty) return null;
        // Goes through ReadCandidatesAsync, so the permit must still pass branch matching,
        // verification and the conflict check. The id is compared with AuthorityId.
        return (await ReadCandidatesAsync(
            expectation,
            currentBranchState,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(permit => permit.AuthorityId == permitId);
    }

    /// <summary>
    /// Deletes every permit file under the stable prefix whose name contains the id as 32 hex
    /// digits, ignoring case. Files are not decrypted or verified first. Does nothing for an empty
    /// id or a missing directory.
    /// </summary>
    internal async Task MarkConsumedAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        Guid permitId,
        CancellationToken cancellationToken)
    {
        if (permitId == Guid.Empty || !Directory.Exists(_storageDirectory)) return;
        foreach (var path in EnumeratePermitPaths(expectation))
        {
            if (!path.Contains(permitId.ToString("N"), StringComparison.OrdinalIgnoreCase)) continue;
            // Same per-path gate that SavePermitAsync and LoadPermitAtPathAsync take, so a delete
            // can't interleave with a read or write of that file.
            var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (File.Exists(path))
                {
                    // Throws instead of deleting a directory or reparse point.
                    EnsureRegularFile(path);
                    File.Delete(path);
                }
            }
            finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Expects an already verified permit. Only bounds its canonical envelope, encrypts it and
    /// writes it.
    /// </summary>
    private async Task SavePermitAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2 permit,
        CancellationToken cancellationToken)
    {
        var path = GetPermitPath(expectation, permit);
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var envelope = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            envelope = permit.GetCanonicalEnvelopeUtf8();
            if (envelope.Length is <= 0 or > MaximumEnvelopeBytes)
                throw new InvalidDataException("The register-open permit envelope is invalid.");
            // LoadPermitAtPathAsync recomputes this entropy from the file's own path. The file
            // must therefore be read back under the name it was written to for the entropy to
            // match.
            entropy = CreateStableEntropy(expectation, path, PermitProtectionDomain);
            ciphertext = BridgeSecretProtection.Current.Protect(envelope, entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException("The protected register-open permit is invalid.");
            await AtomicWriteAsync(path, ciphertext, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Zeroed even when protection or the write throws. The gate is released last.
            CryptographicOperations.ZeroMemory(envelope);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null for unreadable, oversize or undecryptable files. InvalidDataException from
    /// EnsureRegularFile is not in the filter and propagates to the caller.
    /// </summary>
    private async Task<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2?> LoadPermitAtPathAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string path,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelopeBytes = Array.Empty<byte>();
        try
        {
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes) return null;
            entropy = CreateStableEntropy(expectation, path, PermitProtectionDomain);
            envelopeBytes = BridgeSecretProtection.Current.Unprotect(ciphertext, entropy);
            if (envelopeBytes.Length is <= 0 or > MaximumEnvelopeBytes) return null;
            // Uses full verification at the current time, not the lease check used when saving.
            // ReadCandidatesAsync skips a null permit.
            return _verifier.Verify(envelopeBytes, expectation, trustedNowUtc).Permit;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or CryptographicException or ObjectDisposedException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelopeBytes);
            gate.Release();
        }
    }

    /// <summary>
    /// File name is the exact prefix, ".permit.", the authority id as 32 hex digits, the ordinal
    /// padded to at least two digits, then ".dat". Example: ordinal 3 gives "….permit.&lt;32
    /// hex&gt;.03.dat".
    /// </summary>
    private string GetPermitPath(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2 permit)
    {
        var identity = CreateIdentityDigest(expectation);
        try
        {
            return ResolveContainedManagedPath(
                GetExactFilePrefix(expectation)
                + ".permit." + permit.AuthorityId.ToString("N")
                + "." + permit.PermitOrdinal.ToString("D2")
                + FileSuffix);
        }
        finally { CryptographicOperations.ZeroMemory(identity); }
    }

    /// <summary>
    /// File name is the exact prefix, ".nonce.", the nonce as 32 hex digits, then ".dat". Both
    /// lease ids therefore scope each reservation.
    /// </summary>
    private string GetNoncePath(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        Guid issuanceNonce)
    {
        var identity = CreateIdentityDigest(expectation);
        try
        {
            return ResolveContainedManagedPath(
                GetExactFilePrefix(expectation) + ".nonce." + issuanceNonce.ToString("N") + FileSuffix);
        }
        finally { CryptographicOperations.ZeroMemory(identity); }
    }

    /// <summary>
    /// Throws if the combined name resolves outside the storage directory or into a subdirectory of
    /// it.
    /// </summary>
    private string ResolveContainedManagedPath(string fileName)
    {
        var fullPath = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
        if (!IsContainedPath(fullPath))
            throw new InvalidDataException("The register-open permit path is invalid.");
        return fullPath;
    }

    /// <summary>
    /// True only when the file's parent directory is exactly the storage directory, compared
    /// ignoring case.
    /// </summary>
    private bool IsContainedPath(string path) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), _storageDirectory,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stable prefix followed by the exact identity digest in hex. Exact-scope names therefore also
    /// match patterns that start with the stable prefix.
    /// </summary>
    private string GetExactFilePrefix(HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        var identity = CreateIdentityDigest(expectation);
        try { return GetStableFilePrefix(expectation) + Convert.ToHexStringLower(identity); }
        finally { CryptographicOperations.ZeroMemory(identity); }
    }

    /// <summary>
    /// FilePrefix, 64 lowercase hex digits of the stable digest, and a trailing dot.
    /// </summary>
    private string GetStableFilePrefix(HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        var identity = CreateStableIdentityDigest(expectation);
        try { return FilePrefix + Convert.ToHexStringLower(identity) + "."; }
        finally { CryptographicOperations.ZeroMemory(identity); }
    }

    /// <summary>
    /// Exact-identity entropy, which includes both lease ids. Used for nonce reservations.
    /// </summary>
    private byte[] CreateEntropy(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string path,
        string protectionDomain)
    {
        return CreateEntropy(CreateIdentityDigest(expectation), path, protectionDomain);
    }

    /// <summary>
    /// Stable-identity entropy. Used for permits and negotiation markers.
    /// </summary>
    private byte[] CreateStableEntropy(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string path,
        string protectionDomain)
    {
        return CreateEntropy(CreateStableIdentityDigest(expectation), path, protectionDomain);
    }

    /// <summary>
    /// SHA-256 over the domain, a zero byte, the identity, a zero byte and the full path. Takes
    /// ownership of identity and zeroes it, so callers must pass an array they no longer need.
    /// </summary>
    private static byte[] CreateEntropy(
        byte[] identity,
        string path,
        string protectionDomain)
    {
        var normalized = StrictUtf8.GetBytes(Path.GetFullPath(path));
        var domain = StrictUtf8.GetBytes(protectionDomain);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(domain);
            hash.AppendData([0]);
            hash.AppendData(identity);
            hash.AppendData([0]);
            hash.AppendData(normalized);
            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
            CryptographicOperations.ZeroMemory(normalized);
            CryptographicOperations.ZeroMemory(domain);
        }
    }

    /// <summary>
    /// Omits ParentPrincipalLeaseId and SourceLifecycleLeaseId, which CreateIdentityDigest includes
    /// through WriteScope. All other fields appear in the same order. Changing any field or its
    /// order changes file names and entropy, so files already stored would no longer be found.
    /// </summary>
    private static byte[] CreateStableIdentityDigest(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 value)
    {
        using var stream = new MemoryStream();
        // Disposing the writer flushes it into the stream, and leaveOpen keeps the stream usable
        // for ToArray.
        using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
        {
            Write(writer, PermitProtectionDomain);
            writer.Write(value.Scope.BusinessId);
            Write(writer, value.Scope.UserId.ToString("D"));
            Write(writer, value.Scope.NodeId);
            Write(writer, value.Scope.LocalDeviceId);
            Write(writer, value.Scope.CloudBridgeDeviceId.ToString("D"));
            Write(writer, value.Scope.BridgeTokenId.ToString("D"));
            writer.Write(value.Scope.RoleVersion);
            Write(writer, value.Scope.RegisterStableSyncId.ToString("D"));
            writer.Write(value.Scope.ReservedRegisterEpoch);
            writer.Write(value.Scope.DeviceSessionRevision);
            writer.Write(value.Scope.RuntimePolicyRevision);
            Write(writer, value.Scope.FullOfflineProfileId);
            Write(writer, value.Scope.FullOfflineProfileTupleSha256);
            Write(writer, value.BranchAuthorityId.ToString("D"));
            writer.Write(value.BranchAuthorityEpoch);
            Write(writer, value.BranchAuthorityDigestSha256);
        }
        var bytes = stream.ToArray();
        try { return SHA256.HashData(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static byte[] CreateIdentityDigest(HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
        {
            Write(writer, PermitProtectionDomain);
            WriteScope(writer, value.Scope);
            Write(writer, value.BranchAuthorityId.ToString("D"));
            writer.Write(value.BranchAuthorityEpoch);
            Write(writer, value.BranchAuthorityDigestSha256);
        }
        var bytes = stream.ToArray();
        try { return SHA256.HashData(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Field order is part of the exact identity digest and must stay fixed.
    /// </summary>
    private static void WriteScope(BinaryWriter writer, FullOfflineRegisterOpenAuthorityScopeV1 scope)
    {
        writer.Write(scope.BusinessId);
        Write(writer, scope.UserId.ToString("D"));
        Write(writer, scope.NodeId);
        Write(writer, scope.LocalDeviceId);
        Write(writer, scope.CloudBridgeDeviceId.ToString("D"));
        Write(writer, scope.BridgeTokenId.ToString("D"));
        Write(writer, scope.ParentPrincipalLeaseId.ToString("D"));
        writer.Write(scope.RoleVersion);
        Write(writer, scope.SourceLifecycleLeaseId.ToString("D"));
        Write(writer, scope.RegisterStableSyncId.ToString("D"));
        writer.Write(scope.ReservedRegisterEpoch);
        writer.Write(scope.DeviceSessionRevision);
        writer.Write(scope.RuntimePolicyRevision);
        Write(writer, scope.FullOfflineProfileId);
        Write(writer, scope.FullOfflineProfileTupleSha256);
    }

    /// <summary>
    /// Writes a 4-byte length, then the UTF-8 bytes, so adjacent strings can't run together.
    /// Example: "ab" then "c" differs from "a" then "bc".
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

    /// <summary>
    /// Checks the character count first, then encodes. Invalid UTF-16 throws under StrictUtf8 and
    /// yields an empty array.
    /// </summary>
    private static byte[] DecodeEnvelope(string value)
    {
        if (value is null or { Length: <= 0 or > MaximumEnvelopeBytes })
            return [];
        try { return StrictUtf8.GetBytes(value); }
        catch (EncoderFallbackException) { return []; }
    }

    /// <summary>
    /// True for any path ending in ".dat", ignoring case. ReadCurrentNonceReservationsAsync uses it
    /// to decide whether to delete a nonce file that could not be loaded.
    /// </summary>
    private static bool IsExpiredNoncePath(string path) =>
        path.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the directory if it is missing, then throws unless it is a real directory and not a
    /// reparse point.
    /// </summary>
    private void EnsureStorageDirectory()
    {
        Directory.CreateDirectory(_storageDirectory);
        var attributes = File.GetAttributes(_storageDirectory);
        if ((attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The register-open permit storage directory is invalid.");
    }

    /// <summary>
    /// Checks the directory without creating it. Callers check that it exists before calling.
    /// </summary>
    private void EnsureExistingStorageDirectory()
    {
        var attributes = File.GetAttributes(_storageDirectory);
        if ((attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The register-open permit storage directory is invalid.");
    }

    /// <summary>
    /// Throws for a directory or reparse point.
    /// </summary>
    private static void EnsureRegularFile(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The register-open permit state file is invalid.");
    }

    /// <summary>
    /// True only if a marker for this stable scope and API origin exists and decrypts to the
    /// expected constant. A missing file, bad URL, or read or decryption error gives false.
    /// </summary>
    internal async Task<bool> IsNegotiatedAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string? apiUrl,
        CancellationToken cancellationToken)
    {
        if (!TryGetNegotiationPath(expectation, apiUrl, out var path)) return false;
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var plaintext = Array.Empty<byte>();
        try
        {
            if (!File.Exists(path)) return false;
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes) return false;
            entropy = CreateStableEntropy(expectation, path, NegotiationProtectionDomain);
            plaintext = BridgeSecretProtection.Current.Unprotect(ciphertext, entropy);
            // FixedTimeEquals returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(plaintext, StrictUtf8.GetBytes("negotiated-v2"));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or CryptographicException or ObjectDisposedException or FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(plaintext);
            gate.Release();
        }
    }

    /// <summary>
    /// Writes the encrypted constant marker when negotiated is true and deletes it when false. Does
    /// nothing for an invalid expectation or URL.
    /// </summary>
    internal async Task MarkNegotiatedAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string? apiUrl,
        bool negotiated,
        CancellationToken cancellationToken)
    {
        if (!TryGetNegotiationPath(expectation, apiUrl, out var path)) return;
        if (!negotiated)
        {
            // Called before this method takes the gate, because DeletePathAsync acquires the same
            // gate itself and SemaphoreSlim is not reentrant.
            await DeletePathAsync(path, cancellationToken).ConfigureAwait(false);
            return;
        }
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var plaintext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            plaintext = StrictUtf8.GetBytes("negotiated-v2");
            entropy = CreateStableEntropy(expectation, path, NegotiationProtectionDomain);
            ciphertext = BridgeSecretProtection.Current.Protect(plaintext, entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException("The register-open permit negotiation marker is invalid.");
            await AtomicWriteAsync(path, ciphertext, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
            gate.Release();
        }
    }

    /// <summary>
    /// Wrapper that returns only the nonce of the reservation, or null.
    /// </summary>
    internal async Task<Guid?> ReserveIssuanceNonceAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        int requestedCount,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken) =>
        (await ReserveIssuanceAsync(
            expectation,
            requestedCount,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false))?.IssuanceNonce;

    /// <summary>
    /// Returns the oldest reservation still current for this exact scope, whatever requestedCount
    /// is. Otherwise creates one lasting 5 minutes. Example: 10:00:00Z gives an expiry of
    /// 10:05:00Z; the same instant given with a +02:00 offset is refused. Returns null for bad
    /// input, for an expectation that already carries a nonce, or when 8 nonce files remain.
    /// </summary>
    internal async Task<HybridEdgeRegisterOpenPermitNonceReservationV2?> ReserveIssuanceAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        int requestedCount,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        cancellationToken.ThrowIfCancellationRequested();
        if (!expectation.HasValidShape()
            || expectation.IssuanceNonce.HasValue
            || requestedCount is < 1 or > 8
            || trustedNowUtc == default
            || trustedNowUtc.Offset != TimeSpan.Zero)
            return null;

        EnsureStorageDirectory();
        // Also deletes non-current reservations and unloadable ".dat" files first, so fewer files
        // remain for the limit below.
        var existing = await ReadCurrentNonceReservationsAsync(
            expectation,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false);
        if (!existing.IsDefaultOrEmpty) return existing[0];
        // At most 8 reservation files per exact scope.
        if (CountNonceFiles(expectation) >= 8) return null;
        var reservation = new HybridEdgeRegisterOpenPermitNonceReservationV2(
            Guid.NewGuid(),
            requestedCount,
            trustedNowUtc,
            trustedNowUtc.Add(NonceReservationLifetime));
        await SaveNonceReservationAsync(
            expectation,
            reservation,
            cancellationToken).ConfigureAwait(false);
        return reservation;
    }

    /// <summary>
    /// Returns current reservations, oldest first, and deletes stale ones along the way.
    /// </summary>
    private async Task<ImmutableArray<HybridEdgeRegisterOpenPermitNonceReservationV2>>
        ReadCurrentNonceReservationsAsync(
            HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        var builder = ImmutableArray.CreateBuilder<
            HybridEdgeRegisterOpenPermitNonceReservationV2>();
        foreach (var path in EnumerateNoncePaths(expectation))
        {
            var item = await LoadNonceReservationAtPathAsync(
                expectation,
                path,
                cancellationToken).ConfigureAwait(false);
            // Current reservations are kept. Readable ones that are no longer current are deleted.
            // Unloadable ones are deleted when their name ends in ".dat".
            if (item?.IsCurrent(trustedNowUtc) == true)
            {
                builder.Add(item);
            }
            else if (item is not null || IsExpiredNoncePath(path))
            {
                await DeletePathAsync(path, cancellationToken).ConfigureAwait(false);
            }
        }
        return builder
            .OrderBy(static item => item.CreatedAtUtc)
            .ToImmutableArray();
    }

    private async Task SaveNonceReservationAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeRegisterOpenPermitNonceReservationV2 reservation,
        CancellationToken cancellationToken)
    {
        var path = GetNoncePath(expectation, reservation.IssuanceNonce);
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var plaintext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            // Serialized with NonceJsonOptions, the same options LoadNonceReservationAtPathAsync
            // uses to read it back.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(reservation, NonceJsonOptions);
            if (plaintext.Length is <= 0 or > MaximumNoncePlaintextBytes)
                throw new InvalidDataException("The register-open permit nonce is invalid.");
            // Uses the exact identity, including both lease ids, unlike the entropy for permits.
            entropy = CreateEntropy(expectation, path, NonceProtectionDomain);
            ciphertext = BridgeSecretProtection.Current.Protect(plaintext, entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException("The protected register-open permit nonce is invalid.");
            await AtomicWriteAsync(path, ciphertext, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null for a file that is unreadable, oversize, undecryptable or malformed JSON, or
    /// whose reservation fails IsValid.
    /// </summary>
    private async Task<HybridEdgeRegisterOpenPermitNonceReservationV2?>
        LoadNonceReservationAtPathAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string path,
        CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var plaintext = Array.Empty<byte>();
        try
        {
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes) return null;
            entropy = CreateEntropy(expectation, path, NonceProtectionDomain);
            plaintext = BridgeSecretProtection.Current.Unprotect(ciphertext, entropy);
            if (plaintext.Length is <= 0 or > MaximumNoncePlaintextBytes) return null;
            var reservation = JsonSerializer
                .Deserialize<HybridEdgeRegisterOpenPermitNonceReservationV2>(plaintext, NonceJsonOptions);
            return reservation?.IsValid == true ? reservation : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or CryptographicException or ObjectDisposedException
                or JsonException or FormatException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(plaintext);
            gate.Release();
        }
    }

    private async Task DeleteNonceReservationAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        Guid issuanceNonce,
        CancellationToken cancellationToken) =>
        await DeletePathAsync(
            GetNoncePath(expectation, issuanceNonce),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Removes a nonce reservation outside a batch save. Throws ArgumentException for an invalid
    /// expectation or empty nonce rather than returning.
    /// </summary>
    internal Task RetireProvenNonceAsync(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        Guid issuanceNonce,
        CancellationToken cancellationToken)
    {
        if (!expectation.HasValidShape() || issuanceNonce == Guid.Empty)
            throw new ArgumentException("The retired issuance nonce scope is invalid.");
        return DeleteNonceReservationAsync(expectation, issuanceNonce, cancellationToken);
    }

    /// <summary>
    /// Static, and takes the same per-path gate as the instance methods. A missing file is not an
    /// error.
    /// </summary>
    private static async Task DeletePathAsync(string path, CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(path))
            {
                EnsureRegularFile(path);
                File.Delete(path);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The caller must already hold the path's gate. Writes "&lt;path&gt;.pending", checks it is a
    /// regular file, then renames it over the target instead of writing into the target directly.
    /// </summary>
    private async Task AtomicWriteAsync(string path, byte[] ciphertext, CancellationToken cancellationToken)
    {
        EnsureStorageDirectory();
        var pending = path + PendingSuffix;
        // A leftover pending file is overwritten. A pending directory or reparse point makes
        // EnsureRegularFile throw first.
        if (File.Exists(pending) || Directory.Exists(pending))
            EnsureRegularFile(pending);

        await File.WriteAllBytesAsync(pending, ciphertext, cancellationToken).ConfigureAwait(false);
        EnsureRegularFile(pending);
        File.Move(pending, path, overwrite: true);
        EnsureRegularFile(path);
    }

    /// <summary>
    /// Lazily lists permit files under the stable prefix, so every exact identity sharing it is
    /// included. Names must contain ".permit." and end in ".dat".
    /// </summary>
    private IEnumerable<string> EnumeratePermitPaths(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        if (!Directory.Exists(_storageDirectory)) yield break;
        var prefix = GetStableFilePrefix(expectation);
        foreach (var file in Directory.EnumerateFiles(
            _storageDirectory,
            prefix + "*.permit.*.dat"))
        {
            var fullPath = Path.GetFullPath(file);
            if (IsContainedPath(fullPath)) yield return fullPath;
        }
    }

    /// <summary>
    /// Lists only this exact scope's nonce files.
    /// </summary>
    private IEnumerable<string> EnumerateNoncePaths(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        if (!Directory.Exists(_storageDirectory)) yield break;
        var prefix = GetExactFilePrefix(expectation) + ".nonce.";
        foreach (var file in Directory.EnumerateFiles(_storageDirectory, prefix + "*.dat"))
        {
            var fullPath = Path.GetFullPath(file);
            if (IsContainedPath(fullPath)) yield return fullPath;
        }
    }

    private int CountNonceFiles(HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation) =>
        EnumerateNoncePaths(expectation).Count();

    /// <summary>
    /// Marker name is the stable prefix, "negotiated.", the SHA-256 hex of the normalized origin,
    /// then ".dat". Returns false with an empty path for an invalid expectation or URL.
    /// </summary>
    private bool TryGetNegotiationPath(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        string? apiUrl,
        out string path)
    {
        path = string.Empty;
        if (!expectation.HasValidShape()
            || !TryNormalizeApiOrigin(apiUrl, out var apiOrigin))
            return false;
        var apiDigest = SHA256.HashData(StrictUtf8.GetBytes(apiOrigin));
        try
        {
            path = ResolveContainedManagedPath(
                GetStableFilePrefix(expectation)
                + "negotiated."
                + Convert.ToHexStringLower(apiDigest)
                + FileSuffix);
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(apiDigest); }
    }

    private static bool TryNormalizeApiOrigin(string? apiUrl, out string origin)
    {
        origin = string.Empty;
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        var loopback = uri.IsLoopback
            || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !loopback)
            return false;
        origin = new Uri(uri.GetLeftPart(UriPartial.Authority)).ToString();
        return true;
    }
}
