/*
 * Stores one locator per scope as a protected file in a storage directory and reads it back. The
 * scope's canonical key is hashed into a fixed file name. A per-path semaphore, shared by all
 * instances, serializes saves and loads of that file within the process. A save serializes the
 * locator with a version into JSON and protects it with entropy derived from the scope and the
 * final path. It then writes a pending file, reads it back, swaps it into place and reads it
 * again. Recognised errors in the protect, write and read steps become false or null rather than
 * exceptions.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge-owned protected cache for the exact owner LocalController locator.
/// <para>
/// The endpoint is storage keyed by that exact bound scope.
/// </para>
/// </summary>
internal sealed class HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorStoreV1
{
    /// <summary>
    /// Written into every payload and required on read, so a stored file with any other version
    /// loads as null.
    /// </summary>
    private const int PayloadVersion = 1;
    /// <summary>
    /// Both caps are checked by the writer and the reader, which reject a length of zero or above
    /// the cap. The reader checks the file size on disk first, so an oversized file is never read.
    /// </summary>
    private const int MaximumPlaintextBytes = 64 * 1024;
    private const int MaximumCiphertextBytes = 128 * 1024;
    /// <summary>
    /// File names are this prefix, then 64 lowercase hex characters of the scope hash, then .bin.
    /// </summary>
    private const string FilePrefix =
        "hybrid-edge-managed-lan-local-current-cash-authority.v1.";
    /// <summary>
    /// First line of the entropy material, so entropy for this store differs from any other hash of
    /// the same path and key.
    /// </summary>
    private const string ProtectionDomain =
        "DraviLin.HybridEdge.ManagedLanLocalCurrentCashAuthority.v1";

    /// <summary>
    /// Strict reading: names must be exact camelCase, unknown members throw JsonException (a cache
    /// failure), and nesting is capped at 12.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };

    /// <summary>
    /// Static, so every store instance in the process shares one semaphore per file path. Keys are
    /// case-insensitive, like the directory check in ResolvePath.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _storageDirectory;

    internal HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorStoreV1(
        string storageDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        // Normalised to an absolute path with no trailing separator, because ResolvePath compares
        // it against Path.GetDirectoryName of each file path.
        _storageDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(storageDirectory));
    }

    /// <summary>
    /// Returns true only when the locator matches the scope, fits both size caps, and reads back
    /// identical from the pending file and again from the committed file.
    /// </summary>
    internal async Task<bool> TrySaveAsync(
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
        HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1 locator,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(locator);
        cancellationToken.ThrowIfCancellationRequested();

        // A locator for another scope is refused before any file work.
        if (!locator.MatchesScope(scope))
        {
            return false;
        }

        var path = ResolvePath(scope);
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_storageDirectory);

            var persisted = new PersistedLocator(PayloadVersion, locator);
            var plaintext = Array.Empty<byte>();
            var entropy = Array.Empty<byte>();
            var ciphertext = Array.Empty<byte>();
            try
            {
                plaintext = JsonSerializer.SerializeToUtf8Bytes(persisted, Json);
                if (plaintext.Length is <= 0 or > MaximumPlaintextBytes)
                {
                    return false;
                }

                // The same scope and final path must be supplied again to read this ciphertext
                // back.
                entropy = CreateEntropy(scope, path);
                ciphertext = BridgeSecretProtection.Current.Protect(plaintext, entropy);
                if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
                {
                    return false;
                }

                var pendingPath = path + ".pending";
                await File.WriteAllBytesAsync(pendingPath, ciphertext, cancellationToken)
                    .ConfigureAwait(false);
                // The pending file is read with the final path as protection path, because its
                // entropy was built from the final path rather than the pending name.
                var pendingVerified = await ReadProtectedAsync(
                    pendingPath,
                    path,
                    scope,
                    cancellationToken).ConfigureAwait(false);
                if (!HasExactLocatorValue(pendingVerified, locator))
                {
                    return false;
                }

                // Replace swaps over an existing file, while Move covers the first save of this
                // scope.
                if (File.Exists(path))
                {
                    File.Replace(pendingPath, path, null);
                }
                else
                {
                    File.Move(pendingPath, path);
                }

                // CancellationToken.None, so once the file is committed the confirming read runs
                // to the end instead of stopping partway.
                var committed = await ReadProtectedAsync(
                    path,
                    path,
                    scope,
                    CancellationToken.None).ConfigureAwait(false);
                return HasExactLocatorValue(committed, locator);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of being reported as false.
                throw;
            }
            catch (Exception exception) when (IsCacheFailure(exception))
            {
                // Only the exception types listed in IsCacheFailure become false; any other
                // exception propagates after the finally blocks run.
                return false;
            }
            finally
            {
                // The empty arrays set above keep this valid on every early return. Buffers are
                // wiped whether the save succeeded or not.
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(entropy);
                CryptographicOperations.ZeroMemory(ciphertext);
                // Removes a leftover pending file after a failed check or exception; after a
                // successful Replace or Move there is nothing left to delete.
                TryDelete(path + ".pending");
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null when the file is absent, fails any check in ReadProtectedAsync, or raises a
    /// recognised cache failure. The scope match is tested again on the returned locator.
    /// </summary>
    internal async Task<HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1?> TryLoadAsync(
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        cancellationToken.ThrowIfCancellationRequested();

        var path = ResolvePath(scope);
        var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var locator = await ReadProtectedAsync(
                path,
                path,
                scope,
                cancellationToken).ConfigureAwait(false);
            return locator is not null && locator.MatchesScope(scope)
                ? locator
                : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (IsCacheFailure(exception))
        {
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Any canonical key hashes to 32 bytes, giving the prefix, 64 hex characters and .bin. The
    /// resulting path must sit directly inside the storage directory, otherwise
    /// InvalidDataException is thrown.
    /// </summary>
    private string ResolvePath(HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope)
    {
        byte[]? hash = null;
        try
        {
            hash = SHA256.HashData(Encoding.UTF8.GetBytes(scope.ToCanonicalKey()));
            var path = Path.GetFullPath(Path.Combine(
                _storageDirectory,
                FilePrefix + Convert.ToHexStringLower(hash) + ".bin"));
            if (!string.Equals(
                Path.GetDirectoryName(path),
                _storageDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The managed-LAN cash authority cache path is invalid.");
            }

            return path;
        }
        finally
        {
            if (hash is not null)
            {
                // The hash buffer is wiped after the file name string has been built from it.
                CryptographicOperations.ZeroMemory(hash);
            }
        }
    }

    /// <summary>
    /// readPath is the file opened, and protectionPath feeds the entropy; they differ only when the
    /// pending file is checked. Length is checked on disk and again on the bytes read, since the
    /// file can change in between.
    /// </summary>
    private static async Task<HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1?> ReadProtectedAsync(
        string readPath,
        string protectionPath,
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
        CancellationToken cancellationToken)
    {
        var ciphertext = Array.Empty<byte>();
        var plaintext = Array.Empty<byte>();
        var entropy = Array.Empty<byte>();
        try
        {
            var info = new FileInfo(readPath);
            if (!info.Exists || info.Length is <= 0 or > MaximumCiphertextBytes)
            {
                return null;
            }

            ciphertext = await File.ReadAllBytesAsync(readPath, cancellationToken)
                .ConfigureAwait(false);
            if (ciphertext.Length is <= 0 or > MaximumCiphertextBytes)
            {
                return null;
            }

            entropy = CreateEntropy(scope, protectionPath);
            plaintext = HybridEdgeProtectedReadCache.Unprotect(ciphertext, entropy);
            // Empty or oversized plaintext is rejected before JSON parsing.
            if (plaintext.Length is <= 0 or > MaximumPlaintextBytes)
            {
                return null;
            }

            // Version, a non-null locator and a scope match must all hold; otherwise null.
            var persisted = JsonSerializer.Deserialize<PersistedLocator>(plaintext, Json);
            return persisted is not null &&
                   persisted.Version == PayloadVersion &&
                   persisted.Locator is not null &&
                   persisted.Locator.MatchesScope(scope)
                    ? persisted.Locator
                    : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>
    /// SHA-256 of the domain, the full path and the canonical key joined by newlines, so the result
    /// is always 32 bytes. The same scope in another directory gives different entropy.
    /// </summary>
    private static byte[] CreateEntropy(
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
        string path)
    {
        var fullPath = Path.GetFullPath(path);
        // The intermediate UTF-8 material is wiped once hashed.
        var material = Encoding.UTF8.GetBytes(
            ProtectionDomain + "\n" +
            fullPath + "\n" +
            scope.ToCanonicalKey());
        try
        {
            return SHA256.HashData(material);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    /// <summary>
    /// Field-by-field equality used to confirm a read-back. A null left locator or either null
    /// Identity gives false. Strings compare ordinally, permission lists must match in order, and
    /// hash fields go through FixedTimeEquals.
    /// </summary>
    private static bool HasExactLocatorValue(
        HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1? left,
        HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1 right)
    {
        var leftIdentity = left?.Identity;
        var rightIdentity = right.Identity;
        if (leftIdentity is null ||
            rightIdentity is null ||
            left!.ParentPrincipalLeaseId != right.ParentPrincipalLeaseId ||
            left.LeaseId != right.LeaseId ||
            left.LeaseFencingEpoch != right.LeaseFencingEpoch ||
            left.CashShiftSyncId != right.CashShiftSyncId ||
            left.RegisterSyncId != right.RegisterSyncId ||
            left.RegisterEpoch != right.RegisterEpoch ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                left.FenceEnvelopeSha256,
                right.FenceEnvelopeSha256))
        {
            return false;
        }

        return string.Equals(
                   leftIdentity.ScopeKey,
                   rightIdentity.ScopeKey,
                   StringComparison.Ordinal) &&
               string.Equals(
                   leftIdentity.Capability,
                   rightIdentity.Capability,
                   StringComparison.Ordinal) &&
               string.Equals(
                   leftIdentity.Permission,
                   rightIdentity.Permission,
                   StringComparison.Ordinal) &&
               string.Equals(
                   leftIdentity.EngineVersion,
                   rightIdentity.EngineVersion,
                   StringComparison.Ordinal) &&
               string.Equals(
                   leftIdentity.CommandType,
                   rightIdentity.CommandType,
                   StringComparison.Ordinal) &&
               leftIdentity.CommandContractVersion ==
                   rightIdentity.CommandContractVersion &&
               leftIdentity.BusinessId == rightIdentity.BusinessId &&
               leftIdentity.BranchId == rightIdentity.BranchId &&
               string.Equals(
                   leftIdentity.NodeId,
                   rightIdentity.NodeId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   leftIdentity.LocalDeviceId,
                   rightIdentity.LocalDeviceId,
                   StringComparison.Ordinal) &&
               leftIdentity.CloudDeviceId == rightIdentity.CloudDeviceId &&
               leftIdentity.BridgeTokenId == rightIdentity.BridgeTokenId &&
               leftIdentity.UserId == rightIdentity.UserId &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   leftIdentity.UserScopeSha256,
                   rightIdentity.UserScopeSha256) &&
               leftIdentity.RoleVersion == rightIdentity.RoleVersion &&
               leftIdentity.RequiredUserPermissions.SequenceEqual(
                   rightIdentity.RequiredUserPermissions,
                   StringComparer.Ordinal) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   leftIdentity.RequiredUserPermissionsSha256,
                   rightIdentity.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Exception types that saves and loads treat as a failed cache operation rather than an error
    /// to propagate.
    /// </summary>
    private static bool IsCacheFailure(Exception exception) =>
        exception is ArgumentException or
            UnauthorizedAccessException or
            IOException or
            CryptographicException or
            JsonException or
            InvalidDataException or
            NotSupportedException;

    /// <summary>
    /// Swallows every exception, so cleanup inside a finally block cannot replace the save's result
    /// or its exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Pending ciphertext contains no endpoint plaintext; a delete failure
            // is retried the next time the exact protected scope is rewritten.
        }
    }

    /// <summary>
    /// Shape stored on disk, serialized as camelCase version and locator properties.
    /// </summary>
    private sealed record PersistedLocator(
        int Version,
        HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1 Locator);
}
