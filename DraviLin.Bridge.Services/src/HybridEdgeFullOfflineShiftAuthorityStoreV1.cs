/*
 * Stores verified full-offline shift authorities as protected files in one directory, in two
 * families. A state file is keyed by a digest of the full expectation, and a current pointer is
 * keyed by principal scope only and keeps that principal's most recent authority. Saves protect
 * the canonical envelope with entropy derived from identity and full path, write a .pending
 * sibling, then rename it over the committed name. Loads decrypt, parse, re-verify and compare
 * payload hashes; they return null when the file is missing or expired and throw on anything
 * malformed. Static keyed locks serialize each path, and paged cleanup passes delete expired and
 * stale files.
 */
using System.Text;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Instances hold only the directory, the verifier and two cleanup cursors. All locks are static,
/// so separate instances on the same directory still serialize on the same path keys and share one
/// cleanup slot per directory.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftAuthorityStoreV1
{
    /// <summary>
    /// Upper bound on the plaintext canonical envelope, 98,304 bytes; a zero-length or larger
    /// envelope is rejected on save and on every read path.
    /// </summary>
    private const int MaximumEnvelopeBytes = 96 * 1024;
    /// <summary>
    /// Upper bound on stored protected bytes, 131,072. ReadRegularFile applies the same 128 KiB
    /// limit inline, so the two values must be changed together.
    /// </summary>
    private const int MaximumCiphertextBytes = 128 * 1024;
    /// <summary>
    /// Cleanup lists at most this many candidate names per pass, taking the smallest names after
    /// the cursor in ordinal order. IsUsablePrincipalScope also passes this value as the bound for
    /// node id validation.
    /// </summary>
    private const int MaximumCleanupPageEntries = 128;
    /// <summary>
    /// A pass stops after this many successful deletions even if its page holds more candidates,
    /// which caps the file work any single save or load performs.
    /// </summary>
    private const int MaximumCleanupDeletionsPerPass = 32;
    /// <summary>
    /// Committed artifacts are deleted only when they expired more than this margin before the
    /// reference time. Example: a reference of 12:00 gives a cutoff of 11:00; an authority expiring
    /// at 10:59 is deletable, one expiring at 11:00 is kept.
    /// </summary>
    private static readonly TimeSpan CleanupSafetyMargin = TimeSpan.FromHours(1);
    /// <summary>
    /// A pending file must be older than the longest possible authority lifetime plus the margin
    /// before cleanup removes it. Cleanup also refuses any reference time so early that subtracting
    /// this would fall below DateTimeOffset.MinValue.
    /// </summary>
    private static readonly TimeSpan MinimumPendingCleanupAge =
        FullOfflineShiftAuthorityV1.MaximumLifetime + CleanupSafetyMargin;
    /// <summary>
    /// The prefixes, the suffixes and 64 lowercase hex characters of an identity digest form the
    /// only names the classifiers accept. The state prefix does not match pointer names, because
    /// the character after 'authority' differs.
    /// </summary>
    private const string FilePrefix = "hybrid-edge-full-offline-shift-authority.v1.";
    private const string CurrentPointerFilePrefix =
        "hybrid-edge-full-offline-shift-authority-current.v1.";
    private const string FileSuffix = ".dat";
    private const string PendingSuffix = ".pending";
    /// <summary>
    /// The protection domains are hashed into both the identity digests and the entropy, which
    /// keeps state and pointer derivations distinct even for equal inputs. Changing either string
    /// changes every derived file name and entropy value.
    /// </summary>
    private const string ProtectionDomain =
        "DraviLin.HybridEdge.FullOfflineShiftAuthorityState.v1";
    private const string CurrentPointerProtectionDomain =
        "DraviLin.HybridEdge.FullOfflineShiftAuthorityCurrentPointer.v1";
    /// <summary>
    /// throwOnInvalidBytes makes GetBytes throw on unpaired surrogates instead of substituting a
    /// replacement character, so two different strings cannot encode to the same identity bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// PathLocks serializes saves and loads per full file path, with keys compared
    /// case-insensitively. CleanupLocks is keyed by the storage directory and only used with
    /// TryAcquire, so a second concurrent cleanup skips instead of waiting.
    /// </summary>
    private static readonly RefCountedKeyedLock PathLocks = new();
    private static readonly RefCountedKeyedLock CleanupLocks = new();

    /// <summary>
    /// This is the full path with any trailing separator trimmed, so it compares equal to
    /// Path.GetDirectoryName of a contained file in the containment checks.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly HybridEdgeFullOfflineShiftAuthorityVerifierV1 _verifier;
    /// <summary>
    /// The cursors hold the last file name examined in each family. The next pass lists only names
    /// ordinally after it and wraps to the start once nothing is left. They are written only while
    /// the per-directory cleanup lock is held.
    /// </summary>
    private string? _cleanupCursorFileName;
    private string? _currentPointerCleanupCursorFileName;
    /// <summary>
    /// Committed is the '.dat' name itself. Pending is the same name followed by '.pending', the
    /// temporary file written before a rename.
    /// </summary>
    private enum ManagedArtifactKind
    {
        Committed,
        Pending
    }

    /// <summary>
    /// The directory path is normalized once here. The directory itself is created by
    /// EnsureStorageDirectory on each save or load, not in the constructor.
    /// </summary>
    internal HybridEdgeFullOfflineShiftAuthorityStoreV1(
        string storageDirectory,
        HybridEdgeFullOfflineShiftAuthorityVerifierV1 verifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        _storageDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(storageDirectory));
        _verifier = verifier
            ?? throw new ArgumentNullException(nameof(verifier));
    }

    /// <summary>
    /// Writes the state file first and then the principal's current pointer. The state path lock
    /// stays held across both, so the only nested blocking acquisition in this class is a pointer
    /// lock taken while a state lock is held.
    /// </summary>
    internal async Task SaveAsync(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        cancellationToken.ThrowIfCancellationRequested();
        // The expectation rebuilt from the authority's own scope decides both the file name and
        // the entropy. A later LoadAsync must therefore pass an expectation whose digested fields
        // match exactly.
        var expectation = FromScope(authority.Scope);
        var path = GetStatePath(expectation);
        using var pathLock = await PathLocks.AcquireAsync(
                path,
                cancellationToken)
            .ConfigureAwait(false);
        // The buffers start as empty arrays so the finally block can zero them whether or not the
        // step that fills them ran.
        var envelope = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            // Cleanup runs first, using the authority's issue time as reference. It skips the
            // committed file at this path, because this call is about to replace it.
            CleanupStaleArtifacts(
                authority.IssuedAtUtc,
                path,
                cancellationToken);
            envelope = authority.GetCanonicalEnvelopeUtf8();
            if (envelope.Length is <= 0 or > MaximumEnvelopeBytes)
                throw new InvalidDataException(
                    "The protected authority envelope is invalid.");
            // The entropy covers the identity digest and the full path, so the same envelope
            // protected for another path or expectation uses different entropy.
            entropy = CreateEntropy(expectation, path);
            ciphertext = BridgeSecretProtection.Current.Protect(envelope, entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException(
                    "The protected authority state is invalid.");
            // The pending sibling must itself pass the managed name rules. A pre-existing pending
            // entry that is a directory or reparse point makes EnsureRegularFile throw, while a
            // regular leftover file is simply overwritten.
            var pending = ResolveContainedManagedPath(
                Path.GetFileName(path) + PendingSuffix);
            if (File.Exists(pending) || Directory.Exists(pending))
                EnsureRegularFile(pending);
            await File.WriteAllBytesAsync(
                    pending,
                    ciphertext,
                    cancellationToken)
                .ConfigureAwait(false);
            EnsureRegularFile(pending);
            // Because the bytes go to the pending name first, the committed name changes only in
            // the final rename. The regular-file checks on both sides reject anything swapped in
            // as a directory or reparse point.
            File.Move(pending, path, overwrite: true);
            EnsureRegularFile(path);
            // The pointer is written after the state file is committed, so a failure there
            // propagates to the caller with the new state file already in place.
            await SaveCurrentPointerAsync(
                    authority,
                    envelope,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Clears the plaintext envelope, the entropy and the ciphertext copies on every exit,
            // including exceptions.
            CryptographicOperations.ZeroMemory(envelope);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Returns the verified authority, or null when the file is missing or the authority has
    /// expired at trustedNowUtc. Anything present but oversized, undecryptable, unparsable or
    /// failing verification throws. observeResult receives 'missing', 'expired' or 'available' just
    /// before the matching return; a throw reports nothing.
    /// </summary>
    internal async Task<HybridEdgeVerifiedFullOfflineShiftAuthorityV1?> LoadAsync(
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken,
        Action<string>? observeResult = null)
    {
        var path = GetStatePath(expectation);
        using var pathLock = await PathLocks.AcquireAsync(
                path,
                cancellationToken)
            .ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelope = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            // A directory or reparse point at the state path throws instead of being reported as
            // missing.
            if (!File.Exists(path))
            {
                if (Directory.Exists(path))
                    EnsureRegularFile(path);
                Observe("missing");
                return null;
            }
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(
                    path,
                    cancellationToken)
                .ConfigureAwait(false);
            // The attributes are checked again after the read, so an entry replaced during the
            // read is still rejected.
            EnsureRegularFile(path);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException(
                    "The protected authority state is invalid.");
            entropy = CreateEntropy(expectation, path);
            envelope = BridgeSecretProtection.Current.Unprotect(
                ciphertext,
                entropy);
            if (envelope.Length is <= 0 or > MaximumEnvelopeBytes)
                throw new InvalidDataException(
                    "The protected authority envelope is invalid.");
            // The verifier is given the payload's own not-before instant as its time, so expiry
            // against the trusted clock is decided separately below.
            var envelopeModel = FullOfflineShiftAuthorityEnvelopeV1.Parse(envelope);
            var verification = _verifier.Verify(
                envelope,
                expectation,
                envelopeModel.Payload.NotBeforeUtc);
            // Requiring the verified payload hash to equal the parsed envelope's hash ties the
            // returned authority to the exact bytes that were stored.
            if (!verification.IsValid ||
                verification.Authority is null ||
                !string.Equals(
                    verification.Authority.PayloadSha256,
                    envelopeModel.PayloadSha256,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The protected authority envelope is invalid.");
            // Cleanup runs only after this file has verified, with the trusted clock as reference,
            // and it never deletes the committed file at this path.
            CleanupStaleArtifacts(
                trustedNowUtc,
                path,
                cancellationToken);
            // The comparison is strictly less-than, so an authority whose expiry equals
            // trustedNowUtc is still returned as available.
            if (verification.Authority.ExpiresAtUtc < trustedNowUtc)
            {
                Observe("expired");
                return null;
            }
            Observe("available");
            return verification.Authority;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelope);
        }

        // Local helper shared by the three outcomes; a throwing callback cannot turn a result into
        // an exception.
        void Observe(string reason)
        {
            try
            {
                observeResult?.Invoke(reason);
            }
            catch
            {
                // Observation is diagnostic only and never alters the result.
            }
        }
    }

    /// <summary>
    /// Loads the principal's current pointer, the most recently saved authority for this principal,
    /// whichever cash shift it names. It mirrors LoadAsync, but it builds its expectation from the
    /// stored payload's cash shift fields with the open flag forced true. Its cleanup pass covers
    /// pointer files only.
    /// </summary>
    internal async Task<HybridEdgeVerifiedFullOfflineShiftAuthorityV1?>
        LoadCurrentForPrincipalAsync(
            HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken,
            Action<string>? observeResult = null)
    {
        var path = GetCurrentPointerPath(scope);
        using var pathLock = await PathLocks.AcquireAsync(
                path,
                cancellationToken)
            .ConfigureAwait(false);
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelope = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            if (!File.Exists(path))
            {
                if (Directory.Exists(path))
                    EnsureRegularFile(path);
                Observe("missing");
                return null;
            }
            EnsureRegularFile(path);
            ciphertext = await File.ReadAllBytesAsync(
                    path,
                    cancellationToken)
                .ConfigureAwait(false);
            EnsureRegularFile(path);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            // Pointer entropy comes from the principal scope digest and the pointer domain, not
            // from a state expectation.
            entropy = CreateCurrentPointerEntropy(scope, path);
            envelope = BridgeSecretProtection.Current.Unprotect(
                ciphertext,
                entropy);
            if (envelope.Length is <= 0 or > MaximumEnvelopeBytes)
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            var envelopeModel = FullOfflineShiftAuthorityEnvelopeV1.Parse(envelope);
            // The cash shift fields come from the decrypted payload itself. This check binds the
            // principal fields to the caller's scope while accepting whichever shift the pointer
            // names.
            var verification = _verifier.Verify(
                envelope,
                CreateCurrentExpectation(scope, envelopeModel.Payload),
                envelopeModel.Payload.NotBeforeUtc);
            if (!verification.IsValid ||
                verification.Authority is null ||
                !string.Equals(
                    verification.Authority.PayloadSha256,
                    envelopeModel.PayloadSha256,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            // Pointer cleanup skips this path and any other pointer whose lock is busy.
            CleanupExpiredCurrentPointers(
                trustedNowUtc,
                path,
                cancellationToken);
            // The same strict comparison as LoadAsync: expiry equal to trustedNowUtc still counts
            // as available.
            if (verification.Authority.ExpiresAtUtc < trustedNowUtc)
            {
                Observe("expired");
                return null;
            }
            Observe("available");
            return verification.Authority;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelope);
        }

        void Observe(string reason)
        {
            try
            {
                observeResult?.Invoke(reason);
            }
            catch
            {
                // Observation is diagnostic only and never alters the result.
            }
        }
    }

    /// <summary>
    /// Maps an expectation to its state file name: the prefix, the lowercase hex of the identity
    /// digest, then '.dat'. Expectations that differ only in fields left out of the digest, such as
    /// cash shift id, version or open flag, map to the same file.
    /// </summary>
    internal string GetStatePath(
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        var identity = CreateIdentityDigest(expectation);
        try
        {
            var fileName = FilePrefix
                + Convert.ToHexStringLower(identity)
                + FileSuffix;
            return ResolveContainedManagedPath(fileName);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
        }
    }

    /// <summary>
    /// There is one pointer file per principal scope. No cash shift field enters its digest, so
    /// every shift for the same principal shares this path.
    /// </summary>
    internal string GetCurrentPointerPath(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var identity = CreateCurrentPointerIdentityDigest(scope);
        try
        {
            var fileName = CurrentPointerFilePrefix
                + Convert.ToHexStringLower(identity)
                + FileSuffix;
            return ResolveContainedCurrentPointerPath(fileName);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
        }
    }

    /// <summary>
    /// Counts the keys currently tracked across both lock tables. Entries disappear once their last
    /// lease or waiter is gone, so this returns to zero when nothing is held.
    /// </summary>
    internal static int RetainedLockEntryCount => PathLocks.EntryCount + CleanupLocks.EntryCount;

    /// <summary>
    /// Full expectation used for state files; it carries the cash shift fields that
    /// FromPrincipalScope drops.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityExpectationV1 FromScope(
        FullOfflineShiftAuthorityScopeV1 scope) =>
        new(
            scope.BusinessId,
            scope.UserId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.ParentPrincipalLeaseId,
            scope.RoleVersion,
            scope.CashShiftId,
            scope.CashShiftSyncId,
            scope.CashShiftVersion,
            scope.CashShiftIsOpen,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            scope.FullOfflineProfileId,
            scope.FullOfflineProfileTupleSha256,
            scope.BranchId);

    /// <summary>
    /// Principal-only projection of a scope; it omits cash shift id, sync id, version and open
    /// flag.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 FromPrincipalScope(
        FullOfflineShiftAuthorityScopeV1 scope) =>
        new(
            scope.BusinessId,
            scope.UserId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.ParentPrincipalLeaseId,
            scope.RoleVersion,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            scope.FullOfflineProfileId,
            scope.FullOfflineProfileTupleSha256,
            scope.BranchId);

    /// <summary>
    /// The same principal projection taken from a decrypted payload. Cleanup uses it to recompute
    /// the name a pointer file should have.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 FromPayloadPrincipalScope(
        FullOfflineShiftAuthorityV1 payload) =>
        new(
            payload.BusinessId,
            payload.UserId,
            payload.NodeId,
            payload.LocalDeviceId,
            payload.CloudBridgeDeviceId,
            payload.BridgeTokenId,
            payload.ParentPrincipalLeaseId,
            payload.RoleVersion,
            payload.DeviceSessionRevision,
            payload.RuntimePolicyRevision,
            payload.FullOfflineProfileId,
            payload.FullOfflineProfileTupleSha256,
            payload.BranchId);

    /// <summary>
    /// Re-verifies the envelope against the full scope, then writes it as the pointer unless an
    /// existing verified pointer should win. It is called only from SaveAsync while the state path
    /// lock is held.
    /// </summary>
    private async Task SaveCurrentPointerAsync(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority,
        byte[] canonicalEnvelopeUtf8,
        CancellationToken cancellationToken)
    {
        var scope = FromPrincipalScope(authority.Scope);
        // The principal must pass IsUsablePrincipalScope. A scope that produced a state file can
        // still be rejected here, after that file was written.
        if (!IsUsablePrincipalScope(scope))
            throw new InvalidDataException(
                "The current-shift principal scope is invalid.");
        var incomingEnvelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
            canonicalEnvelopeUtf8);
        var verification = _verifier.Verify(
            canonicalEnvelopeUtf8,
            FromScope(authority.Scope),
            incomingEnvelope.Payload.NotBeforeUtc);
        // The incoming envelope's verified hash must equal the authority's own PayloadSha256
        // before it may replace anything.
        if (!verification.IsValid ||
            verification.Authority is null ||
            !string.Equals(
                verification.Authority.PayloadSha256,
                authority.PayloadSha256,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The current-shift authority envelope is invalid.");
        var path = GetCurrentPointerPath(scope);
        // Pointer cleanup runs before the pointer lock is taken and skips this path, so it never
        // waits on or deletes the pointer about to be written.
        CleanupExpiredCurrentPointers(
            incomingEnvelope.Payload.IssuedAtUtc,
            path,
            cancellationToken);
        using var pathLock = await PathLocks.AcquireAsync(
                path,
                cancellationToken)
            .ConfigureAwait(false);
        var entropy = Array.Empty<byte>();
        var ciphertext = Array.Empty<byte>();
        try
        {
            EnsureStorageDirectory();
            // An existing pointer that decrypts and verifies is compared with the incoming one and
            // kept if it wins. If reading or verifying it fails with one of the listed exceptions,
            // the catch falls through and the unreadable pointer is overwritten.
            if (File.Exists(path))
            {
                EnsureRegularFile(path);
                try
                {
                    var existing = ReadAndVerifyCurrentPointerForUpdate(path, scope);
                    if (!ShouldReplaceCurrentPointer(incomingEnvelope, existing))
                        return;
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or
                        CryptographicException or InvalidDataException or
                        ArgumentException or InvalidOperationException or
                        FormatException or OverflowException or NotSupportedException)
                {
                    // Replace only after the new bounded envelope has been
                    // fully verified and encrypted.
                }
            }
            else if (Directory.Exists(path))
            {
                EnsureRegularFile(path);
            }
            entropy = CreateCurrentPointerEntropy(scope, path);
            ciphertext = BridgeSecretProtection.Current.Protect(
                canonicalEnvelopeUtf8,
                entropy);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            // Uses the same pending-then-rename sequence as the state file, with the pointer's own
            // pending sibling.
            var pending = GetCurrentPointerPendingPath(path);
            if (File.Exists(pending) || Directory.Exists(pending))
                EnsureRegularFile(pending);
            await File.WriteAllBytesAsync(
                    pending,
                    ciphertext,
                    cancellationToken)
                .ConfigureAwait(false);
            EnsureRegularFile(pending);
            // The committed path is checked again between the write and the rename, so a directory
            // or reparse point created there meanwhile makes the save throw.
            if (File.Exists(path) || Directory.Exists(path))
                EnsureRegularFile(path);
            File.Move(pending, path, overwrite: true);
            EnsureRegularFile(path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Decrypts and verifies the existing pointer for the replacement decision. Any failure throws,
    /// and SaveCurrentPointerAsync treats that pointer as replaceable. Unlike the load path, this
    /// method does not compare payload hashes.
    /// </summary>
    private FullOfflineShiftAuthorityEnvelopeV1 ReadAndVerifyCurrentPointerForUpdate(
        string path,
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope)
    {
        var ciphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelopeBytes = Array.Empty<byte>();
        try
        {
            // ReadRegularFile enforces the regular-file checks and the 128 KiB size cap.
            ciphertext = ReadRegularFile(path);
            entropy = CreateCurrentPointerEntropy(scope, path);
            envelopeBytes = HybridEdgeProtectedReadCache.Unprotect(
                ciphertext,
                entropy);
            if (envelopeBytes.Length is <= 0 or > MaximumEnvelopeBytes)
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
                envelopeBytes);
            var verification = _verifier.Verify(
                envelopeBytes,
                CreateCurrentExpectation(scope, envelope.Payload),
                envelope.Payload.NotBeforeUtc);
            if (!verification.IsValid || verification.Authority is null)
                throw new InvalidDataException(
                    "The protected current-shift pointer is invalid.");
            return envelope;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelopeBytes);
        }
    }

    /// <summary>
    /// Decides whether the incoming envelope displaces the stored pointer. A later issue time
    /// always wins and an earlier one always loses. At equal issue times an identical payload hash
    /// is a no-op; otherwise only a higher version of the same cash shift sync id replaces.
    /// Example: both issued at 09:00 with the same sync id, incoming version 4 replaces stored
    /// version 3. With different sync ids, the stored pointer stays.
    /// </summary>
    private static bool ShouldReplaceCurrentPointer(
        FullOfflineShiftAuthorityEnvelopeV1 incoming,
        FullOfflineShiftAuthorityEnvelopeV1 existing)
    {
        if (incoming.Payload.IssuedAtUtc != existing.Payload.IssuedAtUtc)
            return incoming.Payload.IssuedAtUtc > existing.Payload.IssuedAtUtc;
        if (string.Equals(
            incoming.PayloadSha256,
            existing.PayloadSha256,
            StringComparison.Ordinal))
            return false;
        return incoming.Payload.CashShiftSyncId ==
                existing.Payload.CashShiftSyncId &&
            incoming.Payload.CashShiftVersion > existing.Payload.CashShiftVersion;
    }

    /// <summary>
    /// Builds a full expectation from the principal fields plus the payload's cash shift id, sync
    /// id and version, always with the open flag set to true.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityExpectationV1
        CreateCurrentExpectation(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope,
        FullOfflineShiftAuthorityV1 payload) =>
        new(
            scope.BusinessId,
            scope.UserId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.ParentPrincipalLeaseId,
            scope.RoleVersion,
            payload.CashShiftId,
            payload.CashShiftSyncId,
            payload.CashShiftVersion,
            true,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            scope.FullOfflineProfileId,
            scope.FullOfflineProfileTupleSha256,
            scope.BranchId);

    /// <summary>
    /// Rejects scopes that cannot name a pointer: non-positive business, role or runtime policy
    /// numbers, a negative device session revision, empty Guids, or a profile id other than the one
    /// fixed string. A null BranchId passes, since the pattern only matches a present value of zero
    /// or less.
    /// </summary>
    private static bool IsUsablePrincipalScope(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1? scope)
    {
        if (scope is null ||
            scope.BusinessId <= 0 ||
            scope.BranchId is <= 0 ||
            scope.UserId == Guid.Empty ||
            scope.CloudBridgeDeviceId == Guid.Empty ||
            scope.BridgeTokenId == Guid.Empty ||
            scope.ParentPrincipalLeaseId == Guid.Empty ||
            scope.RoleVersion <= 0 ||
            scope.DeviceSessionRevision < 0 ||
            scope.RuntimePolicyRevision <= 0 ||
            !string.Equals(
                scope.FullOfflineProfileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal))
            return false;
        // The guard helpers signal failure with ArgumentException, which maps to false here. The
        // profile tuple hash is compared in fixed time against the profile's command tuple hash.
        try
        {
            HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
                scope.NodeId,
                MaximumCleanupPageEntries,
                nameof(scope.NodeId));
            HybridEdgeCommandTransportGuardV1.ValidateDeviceId(
                scope.LocalDeviceId,
                nameof(scope.LocalDeviceId));
            return HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                scope.FullOfflineProfileTupleSha256,
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Derives pointer entropy from the principal digest, the pointer domain and the path, and
    /// zeroes the intermediate digest after use.
    /// </summary>
    private byte[] CreateCurrentPointerEntropy(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope,
        string path)
    {
        var identity = CreateCurrentPointerIdentityDigest(scope);
        try
        {
            return CreateEntropy(
                identity,
                path,
                CurrentPointerProtectionDomain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
        }
    }

    /// <summary>
    /// Hashes a length-prefixed, fixed-width encoding of the principal scope with SHA-256, starting
    /// with the pointer domain. Each string is written as a 4-byte length plus its UTF-8 bytes, so
    /// the pairs 'ab','c' and 'a','bc' encode differently. The branch is written as a presence
    /// flag, followed by the value when present.
    /// </summary>
    private static byte[] CreateCurrentPointerIdentityDigest(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
        {
            Write(writer, CurrentPointerProtectionDomain);
            writer.Write(value.BusinessId);
            Write(writer, value.UserId.ToString("D"));
            Write(writer, value.NodeId);
            Write(writer, value.LocalDeviceId);
            Write(writer, value.CloudBridgeDeviceId.ToString("D"));
            Write(writer, value.BridgeTokenId.ToString("D"));
            Write(writer, value.ParentPrincipalLeaseId.ToString("D"));
            writer.Write(value.RoleVersion);
            writer.Write(value.DeviceSessionRevision);
            writer.Write(value.RuntimePolicyRevision);
            Write(writer, value.FullOfflineProfileId);
            Write(writer, value.FullOfflineProfileTupleSha256);
            writer.Write(value.BranchId.HasValue);
            if (value.BranchId is not null)
                writer.Write(value.BranchId.Value);
        }
        // The serialized identity is zeroed once hashed. Only the 32-byte digest leaves this
        // method; file names render it as 64 hex characters.
        var bytes = stream.ToArray();
        try
        {
            return SHA256.HashData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Derives state entropy from the expectation digest, the state protection domain and the path.
    /// </summary>
    private byte[] CreateEntropy(
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
        string path)
    {
        var identity = CreateIdentityDigest(expectation);
        try
        {
            return CreateEntropy(identity, path, ProtectionDomain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
        }
    }

    /// <summary>
    /// The entropy is SHA-256 over the domain bytes, a zero byte, the identity digest, a zero byte
    /// and the UTF-8 full path. Because the path is included, moving the storage directory changes
    /// the entropy derived for every file.
    /// </summary>
    private static byte[] CreateEntropy(
        ReadOnlySpan<byte> identityDigest,
        string path,
        string protectionDomain)
    {
        var pathBytes = StrictUtf8.GetBytes(Path.GetFullPath(path));
        var domainBytes = StrictUtf8.GetBytes(protectionDomain);
        try
        {
            using var hash = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);
            hash.AppendData(domainBytes);
            hash.AppendData([0]);
            hash.AppendData(identityDigest);
            hash.AppendData([0]);
            hash.AppendData(pathBytes);
            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pathBytes);
            CryptographicOperations.ZeroMemory(domainBytes);
        }
    }

    /// <summary>
    /// Works like the pointer digest, but with the state domain and the cash shift sync id; cash
    /// shift id, version and open flag are not written. When BranchId is present, a true flag and
    /// the value follow; when it is absent, nothing is written for it.
    /// </summary>
    private static byte[] CreateIdentityDigest(
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
        {
            Write(writer, ProtectionDomain);
            writer.Write(value.BusinessId);
            Write(writer, value.UserId.ToString("D"));
            Write(writer, value.NodeId);
            Write(writer, value.LocalDeviceId);
            Write(writer, value.CloudBridgeDeviceId.ToString("D"));
            Write(writer, value.BridgeTokenId.ToString("D"));
            Write(writer, value.ParentPrincipalLeaseId.ToString("D"));
            writer.Write(value.RoleVersion);
            Write(writer, value.CashShiftSyncId.ToString("D"));
            writer.Write(value.DeviceSessionRevision);
            writer.Write(value.RuntimePolicyRevision);
            Write(writer, value.FullOfflineProfileId);
            Write(writer, value.FullOfflineProfileTupleSha256);
            if (value.BranchId is int branchId)
            {
                writer.Write(true);
                writer.Write(branchId);
            }
        }
        var bytes = stream.ToArray();
        try
        {
            return SHA256.HashData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Writes a length-prefixed string: a 4-byte byte count, then the strict UTF-8 bytes, which are
    /// zeroed afterwards.
    /// </summary>
    private static void Write(BinaryWriter writer, string value)
    {
        var encoded = StrictUtf8.GetBytes(value);
        try
        {
            writer.Write(encoded.Length);
            writer.Write(encoded);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// CreateDirectory returns normally when the directory already exists. The attribute check that
    /// follows rejects a path that is a reparse point.
    /// </summary>
    private void EnsureStorageDirectory()
    {
        Directory.CreateDirectory(_storageDirectory);
        EnsureExistingStorageDirectory();
    }

    /// <summary>
    /// Cleanup calls this directly, so a cleanup pass never creates the directory. Only real
    /// directories that are not reparse points pass.
    /// </summary>
    private void EnsureExistingStorageDirectory()
    {
        var attributes = File.GetAttributes(_storageDirectory);
        if ((attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException(
                "The authority storage directory is invalid.");
    }

    /// <summary>
    /// Deletes at most 32 expired state files and stale pending files from one page of names per
    /// pass. It throws only for cancellation, never for file-system or format trouble.
    /// protectedExactPath is the state path the caller holds locked: its committed file is skipped,
    /// and its pending file is examined without taking another lock.
    /// </summary>
    private void CleanupStaleArtifacts(
        DateTimeOffset trustedReferenceUtc,
        string protectedExactPath,
        CancellationToken cancellationToken)
    {
        // Skips cleanup when there is no usable UTC reference: the default value, a non-zero
        // offset, or a time so early that subtracting the pending age would go below
        // DateTimeOffset.MinValue and throw.
        if (trustedReferenceUtc == default ||
            trustedReferenceUtc.Offset != TimeSpan.Zero ||
            trustedReferenceUtc < DateTimeOffset.MinValue + MinimumPendingCleanupAge)
            return;
        // Non-blocking: when another pass holds this directory, this call returns at once without
        // cleaning.
        using var cleanupLock = CleanupLocks.TryAcquire(_storageDirectory);
        if (cleanupLock is null)
            return;
        try
        {
            EnsureExistingStorageDirectory();
            var expirationCutoffUtc =
                trustedReferenceUtc - CleanupSafetyMargin;
            // Pending files are judged by last-write time against the reference minus lifetime and
            // margin; committed files by their verified expiry against the reference minus the
            // margin.
            var pendingCutoffUtc =
                (trustedReferenceUtc - MinimumPendingCleanupAge).UtcDateTime;
            var selectedFiles = SelectCleanupPage();
            var deleted = 0;
            foreach (var fileName in selectedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (deleted >= MaximumCleanupDeletionsPerPass)
                    break;
                // The cursor advances before classification, so names that are skipped or fail
                // still move the next pass forward.
                _cleanupCursorFileName = fileName;
                if (!TryClassifyManagedArtifactName(
                    fileName,
                    out var artifactKind))
                    continue;
                var path = ResolveContainedManagedPath(fileName);
                // A pending name maps to its committed sibling by dropping '.pending'. The lock
                // key is that committed path, the same key SaveAsync holds while writing the
                // pending file.
                var namedPath = artifactKind == ManagedArtifactKind.Pending
                    ? ResolveContainedManagedPath(
                        fileName[..^PendingSuffix.Length])
                    : path;
                var exactPath = string.Equals(
                    namedPath,
                    protectedExactPath,
                    StringComparison.OrdinalIgnoreCase);
                // The caller's own committed file is never a cleanup candidate.
                if (artifactKind == ManagedArtifactKind.Committed && exactPath)
                    continue;
                // No lock is taken for the caller's own path, since the caller already holds it
                // and the semaphore allows one holder. For any other path, a busy lock means a
                // save or load is under way, and the file is skipped.
                using var pathLock = exactPath
                    ? null
                    : PathLocks.TryAcquire(namedPath);
                if (!exactPath && pathLock is null)
                    continue;
                var deletedArtifact = artifactKind == ManagedArtifactKind.Pending
                    ? TryDeleteStalePending(path, pendingCutoffUtc)
                    : TryDeleteExpiredCommitted(
                        path,
                        fileName,
                        expirationCutoffUtc);
                // Only successful deletions count toward the per-pass limit; skipped and failed
                // candidates do not.
                deleted += deletedArtifact ? 1 : 0;
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                InvalidDataException or ArgumentException or
                InvalidOperationException or NotSupportedException or
                System.Security.SecurityException)
        {
            // Opportunistic cleanup must never weaken the fail-closed load path.
            // Subsequent saves and loads will reject or ignore malformed state.
        }
    }

    /// <summary>
    /// Pointer counterpart of CleanupStaleArtifacts. Only committed pointer files are examined and
    /// pending pointer names are skipped. The reference check subtracts only the one-hour margin.
    /// </summary>
    private void CleanupExpiredCurrentPointers(
        DateTimeOffset trustedReferenceUtc,
        string protectedCurrentPointerPath,
        CancellationToken cancellationToken)
    {
        if (trustedReferenceUtc == default ||
            trustedReferenceUtc.Offset != TimeSpan.Zero ||
            trustedReferenceUtc < DateTimeOffset.MinValue + CleanupSafetyMargin)
            return;
        using var cleanupLock = CleanupLocks.TryAcquire(_storageDirectory);
        if (cleanupLock is null)
            return;
        try
        {
            EnsureExistingStorageDirectory();
            var expirationCutoffUtc = trustedReferenceUtc - CleanupSafetyMargin;
            var selectedFiles = SelectCurrentPointerCleanupPage();
            var deleted = 0;
            foreach (var fileName in selectedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (deleted >= MaximumCleanupDeletionsPerPass)
                    break;
                _currentPointerCleanupCursorFileName = fileName;
                if (!TryClassifyCurrentPointerArtifactName(
                        fileName,
                        out var artifactKind) ||
                    artifactKind != ManagedArtifactKind.Committed)
                    continue;
                var path = ResolveContainedCurrentPointerPath(fileName);
                if (string.Equals(
                    path,
                    protectedCurrentPointerPath,
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                // Busy pointers are skipped rather than waited on.
                using var pathLock = PathLocks.TryAcquire(path);
                if (pathLock is null)
                    continue;
                deleted += TryDeleteExpiredCurrentPointer(
                    path,
                    fileName,
                    expirationCutoffUtc)
                    ? 1
                    : 0;
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                InvalidDataException or ArgumentException or
                InvalidOperationException or NotSupportedException or
                System.Security.SecurityException)
        {
            // Keep cleanup opportunistic and independent of envelope parsing.
            // Load and save continue to reject malformed exact state fail-closed.
        }
    }

    /// <summary>
    /// Returns the next page after the pointer cursor. When that page is empty and the cursor was
    /// set, the cursor resets and the first page is returned, so repeated passes walk the whole
    /// directory in ordinal order and then wrap.
    /// </summary>
    private IReadOnlyList<string> SelectCurrentPointerCleanupPage()
    {
        var selected = CollectCurrentPointerCleanupPageAfter(
            _currentPointerCleanupCursorFileName);
        if (selected.Count == 0 && _currentPointerCleanupCursorFileName is not null)
        {
            _currentPointerCleanupCursorFileName = null;
            selected = CollectCurrentPointerCleanupPageAfter(null);
        }
        return selected;
    }

    /// <summary>
    /// Keeps the smallest names after afterFileName by evicting the largest whenever the set
    /// exceeds 128. Example: with 300 matching names past the cursor, the 128 lowest in ordinal
    /// order are returned. Entries are not filtered by kind here; the caller handles directories
    /// and odd names.
    /// </summary>
    private IReadOnlyList<string> CollectCurrentPointerCleanupPageAfter(
        string? afterFileName)
    {
        var selected = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFileSystemEntries(
            _storageDirectory,
            CurrentPointerFilePrefix + "*",
            SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(path);
            if (afterFileName is not null &&
                string.CompareOrdinal(fileName, afterFileName) <= 0)
                continue;
            selected.Add(fileName);
            if (selected.Count > MaximumCleanupPageEntries)
                selected.Remove(selected.Max!);
        }
        return selected.ToArray();
    }

    /// <summary>
    /// Deletes a pointer only when it is the expired pointer its own name claims. The identity is
    /// parsed from the name and used to derive entropy. It is then recomputed from the decrypted
    /// payload and compared in fixed time; on a mismatch the file is left alone. Just before
    /// deletion, a second read must return identical bytes and no pending sibling may exist.
    /// </summary>
    private bool TryDeleteExpiredCurrentPointer(
        string path,
        string fileName,
        DateTimeOffset expirationCutoffUtc)
    {
        var identity = Array.Empty<byte>();
        var computedIdentity = Array.Empty<byte>();
        var firstCiphertext = Array.Empty<byte>();
        var secondCiphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelopeBytes = Array.Empty<byte>();
        try
        {
            // A pending sibling means a write may be under way, so the pointer is kept.
            if (File.Exists(GetCurrentPointerPendingPath(path)) ||
                Directory.Exists(GetCurrentPointerPendingPath(path)))
                return false;
            // The name has already passed the classifier, so this slice is exactly the 64
            // lowercase hex characters after the prefix, which decode to 32 bytes.
            identity = Convert.FromHexString(
                fileName.AsSpan(
                    CurrentPointerFilePrefix.Length,
                    64));
            firstCiphertext = ReadRegularFile(path);
            entropy = CreateEntropy(
                identity,
                path,
                CurrentPointerProtectionDomain);
            envelopeBytes = HybridEdgeProtectedReadCache.Unprotect(
                firstCiphertext,
                entropy);
            if (envelopeBytes.Length is <= 0 or > MaximumEnvelopeBytes)
                return false;
            var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
                envelopeBytes);
            var principalScope = FromPayloadPrincipalScope(envelope.Payload);
            if (!IsUsablePrincipalScope(principalScope))
                return false;
            computedIdentity = CreateCurrentPointerIdentityDigest(
                principalScope);
            if (!CryptographicOperations.FixedTimeEquals(
                identity,
                computedIdentity))
                return false;
            var verification = _verifier.Verify(
                envelopeBytes,
                CreateCurrentExpectation(
                    principalScope,
                    envelope.Payload),
                envelope.Payload.NotBeforeUtc);
            // Only an authority whose verified expiry is strictly before the cutoff is deleted.
            if (!verification.IsValid ||
                verification.Authority is null ||
                verification.Authority.ExpiresAtUtc >= expirationCutoffUtc)
                return false;
            // The second read guards against the file being rewritten between the first read and
            // the delete.
            secondCiphertext = ReadRegularFile(path);
            if (!CryptographicOperations.FixedTimeEquals(
                firstCiphertext,
                secondCiphertext) ||
                File.Exists(GetCurrentPointerPendingPath(path)) ||
                Directory.Exists(GetCurrentPointerPendingPath(path)))
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (
            IsCleanupCandidateFailure(exception))
        {
            // Any of the listed cleanup failures just leaves the file in place.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
            CryptographicOperations.ZeroMemory(computedIdentity);
            CryptographicOperations.ZeroMemory(firstCiphertext);
            CryptographicOperations.ZeroMemory(secondCiphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelopeBytes);
        }
    }

    /// <summary>
    /// State-file counterpart of SelectCurrentPointerCleanupPage, using the state cursor.
    /// </summary>
    private IReadOnlyList<string> SelectCleanupPage()
    {
        var selected = CollectCleanupPageAfter(_cleanupCursorFileName);
        if (selected.Count == 0 && _cleanupCursorFileName is not null)
        {
            _cleanupCursorFileName = null;
            selected = CollectCleanupPageAfter(null);
        }
        return selected;
    }

    /// <summary>
    /// Applies the same bounded ordinal selection as the pointer variant, over names with the state
    /// prefix; pointer files are not matched.
    /// </summary>
    private IReadOnlyList<string> CollectCleanupPageAfter(string? afterFileName)
    {
        var selected = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFileSystemEntries(
            _storageDirectory,
            FilePrefix + "*",
            SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(path);
            if (afterFileName is not null &&
                string.CompareOrdinal(fileName, afterFileName) <= 0)
                continue;
            selected.Add(fileName);
            if (selected.Count > MaximumCleanupPageEntries)
                selected.Remove(selected.Max!);
        }
        return selected.ToArray();
    }

    /// <summary>
    /// Deletes a committed state file only when four things hold. The identity in its name must
    /// match the digest recomputed from the decrypted payload. The envelope must verify against
    /// that payload's own expectation. Its expiry must be before the cutoff. A second read must
    /// return identical bytes.
    /// </summary>
    private bool TryDeleteExpiredCommitted(
        string path,
        string fileName,
        DateTimeOffset expirationCutoffUtc)
    {
        var identity = Array.Empty<byte>();
        var computedIdentity = Array.Empty<byte>();
        var firstCiphertext = Array.Empty<byte>();
        var secondCiphertext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        var envelopeBytes = Array.Empty<byte>();
        try
        {
            identity = Convert.FromHexString(
                fileName.AsSpan(
                    FilePrefix.Length,
                    64));
            firstCiphertext = ReadRegularFile(path);
            entropy = CreateEntropy(identity, path, ProtectionDomain);
            envelopeBytes = HybridEdgeProtectedReadCache.Unprotect(
                firstCiphertext,
                entropy);
            if (envelopeBytes.Length is <= 0 or > MaximumEnvelopeBytes)
                return false;
            var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
                envelopeBytes);
            // The expectation is rebuilt entirely from the payload, including its own open flag,
            // because arbitrary files have no caller-supplied expectation.
            var expectation = FromPayload(envelope.Payload);
            computedIdentity = CreateIdentityDigest(expectation);
            if (!CryptographicOperations.FixedTimeEquals(
                identity,
                computedIdentity))
                return false;
            var verification = _verifier.Verify(
                envelopeBytes,
                expectation,
                envelope.Payload.NotBeforeUtc);
            if (!verification.IsValid ||
                verification.Authority is null ||
                verification.Authority.ExpiresAtUtc >= expirationCutoffUtc)
                return false;
            secondCiphertext = ReadRegularFile(path);
            if (!CryptographicOperations.FixedTimeEquals(
                firstCiphertext,
                secondCiphertext))
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (
            IsCleanupCandidateFailure(exception))
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
            CryptographicOperations.ZeroMemory(computedIdentity);
            CryptographicOperations.ZeroMemory(firstCiphertext);
            CryptographicOperations.ZeroMemory(secondCiphertext);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(envelopeBytes);
        }
    }

    /// <summary>
    /// Deletes a pending file only when it is a regular file whose last write is older than the
    /// cutoff. Its length and timestamp must also stay the same across three observations: before
    /// opening, while held open with FileShare.None, and after closing. The open fails when another
    /// handle is open on the file; that exception is caught and the file is kept.
    /// </summary>
    private static bool TryDeleteStalePending(
        string path,
        DateTime pendingCutoffUtc)
    {
        try
        {
            if (!TryReadRegularFileMetadata(
                    path,
                    out var firstMetadata) ||
                firstMetadata.LastWriteUtc >= pendingCutoffUtc)
                return false;
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None,
                1,
                FileOptions.None))
            {
                if (stream.Length != firstMetadata.Length ||
                    !TryReadRegularFileMetadata(
                        path,
                        out var heldMetadata) ||
                    heldMetadata != firstMetadata)
                    return false;
            }
            if (!TryReadRegularFileMetadata(
                    path,
                    out var secondMetadata) ||
                secondMetadata != firstMetadata ||
                secondMetadata.LastWriteUtc >= pendingCutoffUtc)
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (
            IsCleanupCandidateFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a whole file after rejecting directories and reparse points, requiring 1 to 131,072
    /// bytes, the same range as MaximumCiphertextBytes. The checked cast cannot overflow within
    /// that range. On a failed read, the partly filled buffer is zeroed before rethrowing.
    /// </summary>
    private static byte[] ReadRegularFile(string path)
    {
        EnsureRegularFile(path);
        using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                BufferSize = 4096,
                Options = FileOptions.SequentialScan
            });
        if (stream.Length is <= 0 or > 128 * 1024)
            throw new InvalidDataException(
                "The protected authority state is invalid.");
        var result = new byte[checked((int)stream.Length)];
        try
        {
            stream.ReadExactly(result);
            EnsureRegularFile(path);
            return result;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(result);
            throw;
        }
    }

    /// <summary>
    /// The stale-pending check compares these values across observations; record equality covers
    /// both the length and the UTC last-write time.
    /// </summary>
    private readonly record struct RegularFileMetadata(
        long Length,
        DateTime LastWriteUtc);

    /// <summary>
    /// Returns false rather than throwing for missing entries, directories, reparse points or a
    /// timestamp not of UTC kind. The out value is meaningful only when the method returns true.
    /// </summary>
    private static bool TryReadRegularFileMetadata(
        string path,
        out RegularFileMetadata metadata)
    {
        metadata = default;
        try
        {
            var file = new FileInfo(path);
            file.Refresh();
            if (!file.Exists ||
                (file.Attributes & FileAttributes.Directory) != 0 ||
                (file.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
            metadata = new RegularFileMetadata(
                file.Length,
                file.LastWriteTimeUtc);
            return metadata.LastWriteUtc.Kind == DateTimeKind.Utc;
        }
        catch (Exception exception) when (
            IsCleanupCandidateFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a bare name that classifies as a state or pending artifact. It combines the
    /// name with the storage directory and checks that the result's parent is exactly that
    /// directory, compared case-insensitively.
    /// </summary>
    private string ResolveContainedManagedPath(string fileName)
    {
        if (!TryClassifyManagedArtifactName(fileName, out _) ||
            !string.Equals(
                Path.GetFileName(fileName),
                fileName,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The authority state path is invalid.");
        var path = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
        if (!string.Equals(
            Path.GetDirectoryName(path),
            _storageDirectory,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The authority state path is invalid.");
        return path;
    }

    /// <summary>
    /// The pointer path plus '.pending', validated by the pointer classifier.
    /// </summary>
    private string GetCurrentPointerPendingPath(string pointerPath) =>
        ResolveContainedCurrentPointerPath(Path.GetFileName(pointerPath) + PendingSuffix);

    /// <summary>
    /// Pointer counterpart of ResolveContainedManagedPath, using the pointer classifier and
    /// messages.
    /// </summary>
    private string ResolveContainedCurrentPointerPath(string fileName)
    {
        if (!TryClassifyCurrentPointerArtifactName(fileName, out _) ||
            !string.Equals(
                Path.GetFileName(fileName),
                fileName,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The current-shift pointer path is invalid.");
        var path = Path.GetFullPath(Path.Combine(_storageDirectory, fileName));
        if (!string.Equals(
            Path.GetDirectoryName(path),
            _storageDirectory,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The current-shift pointer path is invalid.");
        return path;
    }

    /// <summary>
    /// Accepts prefix + 64 lowercase hex + '.dat' as Committed, or the same name with '.pending'
    /// appended as Pending. The exact length check rejects anything longer or shorter. Uppercase
    /// hex is rejected, matching names produced with ToHexStringLower. When the method returns
    /// false, kind is Committed and carries no meaning.
    /// </summary>
    private static bool TryClassifyCurrentPointerArtifactName(
        string fileName,
        out ManagedArtifactKind kind)
    {
        kind = ManagedArtifactKind.Committed;
        if (string.IsNullOrEmpty(fileName) ||
            !fileName.StartsWith(
                CurrentPointerFilePrefix,
                StringComparison.Ordinal))
            return false;
        // The '.dat.pending' test comes first so that a pending name is measured with its full
        // 12-character suffix. A name ending in neither suffix gets length zero and fails.
        var pending = fileName.EndsWith(
            FileSuffix + PendingSuffix,
            StringComparison.Ordinal);
        var suffixLength = pending
            ? FileSuffix.Length + PendingSuffix.Length
            : fileName.EndsWith(FileSuffix, StringComparison.Ordinal)
                ? FileSuffix.Length
                : 0;
        if (suffixLength == 0 ||
            fileName.Length !=
                CurrentPointerFilePrefix.Length + 64 + suffixLength)
            return false;
        var identity = fileName.AsSpan(
            CurrentPointerFilePrefix.Length,
            64);
        for (var i = 0; i < identity.Length; i++)
        {
            var value = identity[i];
            if (value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                return false;
        }
        kind = pending ? ManagedArtifactKind.Pending : ManagedArtifactKind.Committed;
        return true;
    }

    /// <summary>
    /// Applies the same rules as the pointer classifier, using the state prefix.
    /// </summary>
    private static bool TryClassifyManagedArtifactName(
        string fileName,
        out ManagedArtifactKind kind)
    {
        kind = ManagedArtifactKind.Committed;
        if (string.IsNullOrEmpty(fileName) ||
            !fileName.StartsWith(FilePrefix, StringComparison.Ordinal))
            return false;
        var pending = fileName.EndsWith(
            FileSuffix + PendingSuffix,
            StringComparison.Ordinal);
        var suffixLength = pending
            ? FileSuffix.Length + PendingSuffix.Length
            : fileName.EndsWith(FileSuffix, StringComparison.Ordinal)
                ? FileSuffix.Length
                : 0;
        if (suffixLength == 0 ||
            fileName.Length !=
                FilePrefix.Length + 64 + suffixLength)
            return false;
        var identity = fileName.AsSpan(
            FilePrefix.Length,
            64);
        for (var i = 0; i < identity.Length; i++)
        {
            var value = identity[i];
            if (value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                return false;
        }
        kind = pending ? ManagedArtifactKind.Pending : ManagedArtifactKind.Committed;
        return true;
    }

    /// <summary>
    /// These exceptions mean "skip this candidate" during cleanup; all others, including
    /// cancellation, propagate.
    /// </summary>
    private static bool IsCleanupCandidateFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or
            CryptographicException or InvalidDataException or
            ArgumentException or InvalidOperationException or FormatException or
            OverflowException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Builds a full expectation from a payload and keeps the payload's own open flag, unlike
    /// CreateCurrentExpectation.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityExpectationV1 FromPayload(
        FullOfflineShiftAuthorityV1 payload) =>
        new(
            payload.BusinessId,
            payload.UserId,
            payload.NodeId,
            payload.LocalDeviceId,
            payload.CloudBridgeDeviceId,
            payload.BridgeTokenId,
            payload.ParentPrincipalLeaseId,
            payload.RoleVersion,
            payload.CashShiftId,
            payload.CashShiftSyncId,
            payload.CashShiftVersion,
            payload.CashShiftIsOpen,
            payload.DeviceSessionRevision,
            payload.RuntimePolicyRevision,
            payload.FullOfflineProfileId,
            payload.FullOfflineProfileTupleSha256,
            payload.BranchId);

    /// <summary>
    /// Throws for directories and reparse points. A missing path makes File.GetAttributes throw as
    /// well.
    /// </summary>
    private static void EnsureRegularFile(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException(
                "The authority state file is invalid.");
    }

    /// <summary>
    /// Keeps the directory and the state out of logs and debugger displays.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeFullOfflineShiftAuthorityStoreV1 { Storage = [REDACTED], State = [PROTECTED] }";

    /// <summary>
    /// Coordinates a process-local mutation key without retaining one lock object
    /// per historical key for the process lifetime.
    /// Acquire and non-blocking attempts share temporary references,
    /// while each acquired semaphore is released through its held Lease. Removal is
    /// gated by the reference mutex, so every live lease maps to the same current
    /// semaphore; cancellation before acquisition leaves no temporary reference behind.
    /// </summary>
    private sealed class RefCountedKeyedLock
    {
        /// <summary>
        /// All reference counting and table changes happen under this monitor; semaphore waits
        /// happen outside it.
        /// </summary>
        private readonly object _sync = new();
        private readonly Dictionary<string, Entry> _entries =
            new(StringComparer.OrdinalIgnoreCase);

        internal int EntryCount
        {
            get
            {
                lock (_sync)
                    return _entries.Count;
            }
        }

        /// <summary>
        /// Registers a reference before waiting, so the entry cannot be removed and disposed while
        /// this caller waits. A cancelled or failed wait drops the reference without releasing the
        /// semaphore it never obtained.
        /// </summary>
        internal async ValueTask<Lease> AcquireAsync(
            string key,
            CancellationToken cancellationToken)
        {
            var entry = AddReference(key);
            try
            {
                await entry.Semaphore
                    .WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return new Lease(this, key, entry);
            }
            catch
            {
                RemoveReference(key, entry, releaseSemaphore: false);
                throw;
            }
        }

        /// <summary>
        /// Wait(0) succeeds only if the semaphore is free at that moment; otherwise the temporary
        /// reference is dropped and null is returned.
        /// </summary>
        internal Lease? TryAcquire(string key)
        {
            var entry = AddReference(key);
            if (entry.Semaphore.Wait(0))
                return new Lease(this, key, entry);
            RemoveReference(key, entry, releaseSemaphore: false);
            return null;
        }

        private Entry AddReference(string key)
        {
            lock (_sync)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }
                entry.ReferenceCount++;
                return entry;
            }
        }

        /// <summary>
        /// The release and the decrement happen together under the monitor. When the count reaches
        /// zero no lease or waiter remains, so the semaphore is disposed, and the key is removed if
        /// it still maps to this entry.
        /// </summary>
        private void RemoveReference(
            string key,
            Entry entry,
            bool releaseSemaphore)
        {
            lock (_sync)
            {
                if (releaseSemaphore)
                    entry.Semaphore.Release();
                entry.ReferenceCount--;
                if (entry.ReferenceCount != 0)
                    return;
                // A reused key may have installed a different entry while this
                // removal was waiting for _sync. Never remove a successor or
                // dispose a semaphore that still has live leases or waiters.
                if (_entries.TryGetValue(key, out var current) &&
                    ReferenceEquals(current, entry))
                    _entries.Remove(key);
                entry.Semaphore.Dispose();
            }
        }

        internal sealed class Entry
        {
            internal int ReferenceCount { get; set; }
            /// <summary>
            /// With a capacity of one, at most one lease per key is live at a time.
            /// </summary>
            internal SemaphoreSlim Semaphore { get; } = new(1, 1);
        }

        /// <summary>
        /// Disposing releases the semaphore and drops the reference exactly once. The Interlocked
        /// exchange turns repeated or concurrent Dispose calls into no-ops after the first.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private RefCountedKeyedLock? _owner;
            private readonly string _key;
            private readonly Entry _entry;

            internal Lease(RefCountedKeyedLock owner, string key, Entry entry)
            {
                _owner = owner;
                _key = key;
                _entry = entry;
            }

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null);
                owner?.RemoveReference(_key, _entry, releaseSemaphore: true);
            }
        }
    }
}
