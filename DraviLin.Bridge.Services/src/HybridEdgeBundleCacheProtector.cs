/*
 * Encrypts and decrypts edge bundle cache payloads with AES-GCM. The 32-byte master key is kept in
 * a wrapped key file beside the local node database, and each business, device and node identity
 * gets its own file. The identity is read from configuration and hashed at construction. Every
 * operation re-reads it and fails if it has changed. The master key is loaded or created once and
 * cached. Callers only receive copies, which are zeroed after use. Loading is serialized by a
 * per-path semaphore inside the process and by an exclusive lock file across processes. Failures
 * surface as a protection exception with one generic message.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One instance is tied to the identity hash computed in its constructor. After Dispose zeroes the
/// cached key, the instance operations throw ObjectDisposedException.
/// </summary>
internal sealed class HybridEdgeBundleCacheProtector : IDisposable
{
    /// <summary>
    /// File names are this prefix plus the 64-character lowercase hex identity hash. ".bin" is
    /// appended for the key file and ".lock" for the lock file, so every identity in one directory
    /// gets its own pair.
    /// </summary>
    internal const string KeyFilePrefix = "hybrid-edge-bundle-cache-key.v1.";
    private const string KeyFileSuffix = ".bin";
    private const string KeyLockFileSuffix = ".lock";
    /// <summary>
    /// Pending files get this prefix plus a 32-hex-digit GUID, so concurrent writers never share a
    /// temporary file before it is moved onto the key path.
    /// </summary>
    private const string PendingFilePrefix = "hybrid-edge-bundle-cache-key.v1.pending.";
    /// <summary>
    /// This prefix feeds both the identity hash and the key-wrapping entropy. Changing it changes
    /// every key file name and makes existing key files unreadable.
    /// </summary>
    private const string ProtectionDomain =
        "DraviLin.HybridEdge.BundleCache.MasterKey.v1";
    /// <summary>
    /// This value is written into the associated data of every payload. Changing it makes all
    /// existing ciphertexts fail authentication.
    /// </summary>
    private const string EncryptionDomain =
        "DraviLin.HybridEdge.BundleCache.Payload.v2";
    private const int KeyFileVersion = 1;
    private const int MasterKeyLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int MaximumProtectedKeyLength = 4096;
    private const int MaximumPayloadLength = 16 * 1024 * 1024;
    /// <summary>
    /// The header is 16 bytes: an 8-byte magic, an Int32 version and an Int32 wrapped-key length,
    /// with both integers little-endian.
    /// </summary>
    private const int KeyFileHeaderLength = sizeof(long) + sizeof(int) + sizeof(int);
    /// <summary>
    /// Together with LockRetryDelay, this allows about 100 × 50 ms = 5 seconds of waiting for
    /// another holder of the lock file.
    /// </summary>
    private const int MaximumLockAttempts = 100;
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(50);
    private static readonly byte[] KeyFileMagic = "GCHEKEY1"u8.ToArray();
    /// <summary>
    /// One semaphore exists per key path for the whole process and is shared by every instance. The
    /// comparer ignores case, so paths differing only in case share a gate. Entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ProcessPathGates =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string _keyPath;
    private readonly string _lockPath;
    private readonly string _storageDirectory;
    private readonly string _identitySha256;
    private readonly string _databasePath;
    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// This guards both _masterKey and _disposed. It is never held across an await.
    /// </summary>
    private readonly object _keySync = new();
    /// <summary>
    /// This stays null until the first successful load. It is never handed out directly; only
    /// copies leave the class.
    /// </summary>
    private byte[]? _masterKey;
    private bool _disposed;

    /// <summary>
    /// The identity is resolved eagerly. If the configured database path differs from the service's
    /// path, or the identity is invalid, construction throws a protection exception.
    /// </summary>
    internal HybridEdgeBundleCacheProtector(
        LocalNodeDatabaseService databaseService,
        ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(configurationService);
        _databasePath = databaseService.DatabasePath;
        _configurationService = configurationService;
        var identity = ResolveIdentity(_databasePath, configurationService);
        _identitySha256 = CreateIdentitySha256(identity);
        _keyPath = ResolveKeyPath(databaseService.DatabasePath, _identitySha256);
        // GetDirectoryName returns null only for a root path, which cannot hold the key file.
        _storageDirectory = Path.GetDirectoryName(_keyPath)
                             ?? throw CreateProtectionException();
        _lockPath = ResolveConfinedPath(
            _storageDirectory,
            KeyFilePrefix + _identitySha256 + KeyLockFileSuffix);
    }

    /// <summary>
    /// This computes the same key path as the constructor, so other code can locate the key file
    /// without creating an instance.
    /// </summary>
    internal static string ResolveKeyPath(
        string? databasePath,
        ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        var identity = ResolveIdentity(databasePath, configurationService);
        return ResolveKeyPath(databasePath, CreateIdentitySha256(identity));
    }

    /// <summary>
    /// This returns the lock path the constructor builds, in the database's directory. The identity
    /// is resolved first, so a mismatched database path throws before any path is built.
    /// </summary>
    internal static string ResolveLockPath(
        string? databasePath,
        ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        var identitySha256 = CreateIdentitySha256(
            ResolveIdentity(databasePath, configurationService));
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var databaseFullPath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(databaseFullPath)
                        ?? throw CreateProtectionException();
        return ResolveConfinedPath(
            directory,
            KeyFilePrefix + identitySha256 + KeyLockFileSuffix);
    }

    /// <summary>
    /// The binding must match the current business, node and device, and the plaintext must be 1
    /// byte to 16 MiB. Each call uses a fresh random 12-byte nonce. The ciphertext has the same
    /// length as the plaintext.
    /// </summary>
    internal async Task<HybridEdgeBundleEncryptedPayload> EncryptAsync(
        ReadOnlyMemory<byte> plaintext,
        HybridEdgeBundleCacheEncryptionBinding binding,
        CancellationToken cancellationToken)
    {
        EnsureBindingScope(binding, ResolveCurrentStorageScope());
        if (plaintext.IsEmpty
            || plaintext.Length > MaximumPayloadLength)
            throw CreateProtectionException();

        // This is a private copy of the cached key. It is zeroed in the finally block, while the
        // cached key stays intact.
        var key = await GetKeyCopyAsync(cancellationToken).ConfigureAwait(false);
        // Every binding field and the identity hash are authenticated. Decrypting with any field
        // different makes the tag check fail.
        var associatedData = CreateAssociatedData(binding, _identitySha256);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var tag = new byte[TagLength];
        var ciphertext = new byte[plaintext.Length];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(nonce, plaintext.Span, ciphertext, tag, associatedData);
            // The identity is checked again after the awaited key load. If the configuration
            // changed meanwhile, the call throws instead of returning a payload.
            EnsureCurrentIdentity();
            return new HybridEdgeBundleEncryptedPayload(nonce, tag, ciphertext);
        }
        catch (Exception exception)
        {
            // Any failure, including an identity mismatch, zeroes the outputs before the generic
            // exception is thrown, so no partial result escapes.
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(ciphertext);
            throw CreateProtectionException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    /// <summary>
    /// The nonce must be exactly 12 bytes and the tag exactly 16. AES-GCM verifies the tag over the
    /// ciphertext and the rebuilt associated data. Tampered bytes or a different binding raise a
    /// CryptographicException, which is reported as a protection exception.
    /// </summary>
    internal async Task<byte[]> DecryptAsync(
        ReadOnlyMemory<byte> nonce,
        ReadOnlyMemory<byte> tag,
        ReadOnlyMemory<byte> ciphertext,
        HybridEdgeBundleCacheEncryptionBinding binding,
        CancellationToken cancellationToken)
    {
        EnsureBindingScope(binding, ResolveCurrentStorageScope());
        if (nonce.Length != NonceLength
            || tag.Length != TagLength
            || ciphertext.IsEmpty
            || ciphertext.Length > MaximumPayloadLength)
            throw CreateProtectionException();

        var key = await GetKeyCopyAsync(cancellationToken).ConfigureAwait(false);
        var associatedData = CreateAssociatedData(binding, _identitySha256);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(
                nonce.Span,
                ciphertext.Span,
                tag.Span,
                plaintext,
                associatedData);
            EnsureCurrentIdentity();
            return plaintext;
        }
        catch (HybridEdgeBundleCacheProtectionException)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        catch (CryptographicException exception)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw CreateProtectionException(exception);
        }
        catch (Exception exception)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw CreateProtectionException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    /// <summary>
    /// This recomputes the identity hash from the current configuration and compares it ordinally
    /// with the hash fixed at construction. It does not check disposal.
    /// </summary>
    private void EnsureCurrentIdentity()
    {
        var currentIdentity = ResolveIdentity(
            _databasePath,
            _configurationService);
        if (!string.Equals(
            CreateIdentitySha256(currentIdentity),
            _identitySha256,
            StringComparison.Ordinal))
            throw CreateProtectionException();
    }

    /// <summary>
    /// This adds the disposal check for callers outside the class.
    /// </summary>
    internal void EnsureCurrentIdentityBinding()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureCurrentIdentity();
    }

    /// <summary>
    /// This also returns true when a directory occupies the key path. The contents are not
    /// validated here.
    /// </summary>
    internal bool HasProtectedMasterKeyFile()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return PathEntryExists(_keyPath);
    }

    /// <summary>
    /// A null key DeviceId means the key names no device, and the scope's device is then expected.
    /// For example, with a null key device, binding.DeviceId must equal the scope's hyphenated "D"
    /// string exactly.
    /// </summary>
    private static void EnsureBindingScope(
        HybridEdgeBundleCacheEncryptionBinding binding,
        HybridEdgeBundleCacheStorageScope scope)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var deviceId = binding.Key.DeviceId ?? scope.DeviceId;
        if (binding.Key.BusinessId != scope.BusinessId
            || !string.Equals(binding.NodeId, scope.NodeId, StringComparison.Ordinal)
            || !string.Equals(binding.DeviceId, deviceId, StringComparison.Ordinal))
            throw CreateProtectionException();
    }

    /// <summary>
    /// The device id is formatted as "D", the lowercase 36-character hyphenated form. Bindings must
    /// use the same form to pass EnsureBindingScope.
    /// </summary>
    internal HybridEdgeBundleCacheStorageScope ResolveCurrentStorageScope()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var currentIdentity = ResolveIdentity(
            _databasePath,
            _configurationService);
        if (!string.Equals(
                CreateIdentitySha256(currentIdentity),
                _identitySha256,
                StringComparison.Ordinal))
            throw CreateProtectionException();

        return new HybridEdgeBundleCacheStorageScope(
            currentIdentity.BusinessId,
            currentIdentity.NodeId,
            currentIdentity.DeviceId.ToString("D"));
    }

    /// <summary>
    /// This keeps paths and key material out of logs and debugger views.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeBundleCacheProtector { KeyPath = [PROTECTED], MasterKey = [REDACTED] }";

    /// <summary>
    /// Dispose takes the lock so it cannot interleave with GetKeyCopyAsync storing a loaded key. A
    /// second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        lock (_keySync)
        {
            if (_disposed)
                return;

            _disposed = true;
            if (_masterKey is not null)
            {
                CryptographicOperations.ZeroMemory(_masterKey);
                _masterKey = null;
            }
        }
    }

    /// <summary>
    /// The fast path returns a copy under the lock. On a miss, the key is loaded outside the lock
    /// because a lock cannot span an await. The first loaded key is then stored.
    /// </summary>
    private async Task<byte[]> GetKeyCopyAsync(CancellationToken cancellationToken)
    {
        lock (_keySync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_masterKey is not null)
                return _masterKey.ToArray();
        }

        var loaded = await LoadOrCreateMasterKeyAsync(cancellationToken).ConfigureAwait(false);
        lock (_keySync)
        {
            // If the instance was disposed during the load, the loaded key is zeroed rather than
            // cached.
            if (_disposed)
            {
                CryptographicOperations.ZeroMemory(loaded);
                throw new ObjectDisposedException(nameof(HybridEdgeBundleCacheProtector));
            }
            if (_masterKey is null)
            {
                _masterKey = loaded;
            }
            else
            {
                // A concurrent caller has already cached a key. Both loads read the same file
                // under the gates, so the duplicate is zeroed and the cached one is kept.
                CryptographicOperations.ZeroMemory(loaded);
            }

            return _masterKey.ToArray();
        }
    }

    /// <summary>
    /// The in-process gate is taken before the lock file. Threads of this process therefore wait on
    /// the semaphore instead of spending lock-file retries against each other. InvalidDataException
    /// from parsing passes through unwrapped, while IO, access and cryptographic errors are
    /// wrapped.
    /// </summary>
    private async Task<byte[]> LoadOrCreateMasterKeyAsync(CancellationToken cancellationToken)
    {
        var gate = ProcessPathGates.GetOrAdd(_keyPath, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureRegularStorageDirectory(_storageDirectory);
            // The lock file is released when this try block ends, before the finally block
            // releases the gate.
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken)
                .ConfigureAwait(false);
            // An existing entry must be a regular non-empty file. A directory or reparse point at
            // the key path throws rather than being replaced.
            if (PathEntryExists(_keyPath))
            {
                EnsureRegularFile(_keyPath, requireNonEmpty: true);
                return await ReadProtectedMasterKeyAsync(cancellationToken).ConfigureAwait(false);
            }

            return await CreateProtectedMasterKeyAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeBundleCacheProtectionException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (IOException exception)
        {
            throw CreateProtectionException(exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw CreateProtectionException(exception);
        }
        catch (CryptographicException exception)
        {
            throw CreateProtectionException(exception);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The lock file is opened with FileShare.None, so another holder causes an IOException, which
    /// is retried every 50 ms. On the last attempt the filter no longer matches, and that
    /// IOException propagates to the caller.
    /// </summary>
    private async Task<FileStream> AcquireCrossProcessLockAsync(
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < MaximumLockAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The entry is checked before opening to refuse a directory or reparse point. It
                // is checked again after opening because it could change between the two steps.
                if (PathEntryExists(_lockPath))
                    EnsureRegularFile(_lockPath, requireNonEmpty: false);

                // Nothing is written to this file. Holding the exclusive handle is the lock, and
                // the file is left in place afterwards.
                var stream = new FileStream(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    options: FileOptions.WriteThrough);
                try
                {
                    EnsureRegularFile(_lockPath, requireNonEmpty: false);
                    return stream;
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
            catch (HybridEdgeBundleCacheProtectionException)
            {
                throw;
            }
            catch (IOException) when (attempt + 1 < MaximumLockAttempts)
            {
                await Task.Delay(LockRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        throw CreateProtectionException();
    }

    /// <summary>
    /// A random 32-byte key is wrapped, written to a unique pending file and moved onto the key
    /// path. It is then read back and compared in constant time, so only a key that round-trips
    /// through the file is returned.
    /// </summary>
    private async Task<byte[]> CreateProtectedMasterKeyAsync(
        CancellationToken cancellationToken)
    {
        var masterKey = RandomNumberGenerator.GetBytes(MasterKeyLength);
        var entropy = CreateProtectionEntropy(_keyPath, _identitySha256);
        byte[]? protectedKey = null;
        var pendingPath = ResolveConfinedPath(
            _storageDirectory,
            PendingFilePrefix + Guid.NewGuid().ToString("N"));
        try
        {
            protectedKey = BridgeSecretProtection.Current.Protect(masterKey, entropy);
            // This is the same 1 to 4096 byte bound the read path enforces, so any file written
            // here can be read back.
            if (protectedKey.Length is < 1 or > MaximumProtectedKeyLength)
                throw CreateProtectionException();

            var fileBytes = CreateKeyFileBytes(protectedKey);
            try
            {
                await WritePendingFileAsync(pendingPath, fileBytes, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(fileBytes);
            }

            // The move does not overwrite. If a key file already exists, it throws, the pending
            // file is deleted, and the caller wraps the IOException.
            File.Move(pendingPath, _keyPath);
            EnsureRegularFile(_keyPath, requireNonEmpty: true);
            var storedKey = await ReadProtectedMasterKeyAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(masterKey, storedKey))
            {
                CryptographicOperations.ZeroMemory(storedKey);
                throw CreateProtectionException();
            }

            // The read-back copy is returned and the freshly generated array is zeroed.
            CryptographicOperations.ZeroMemory(masterKey);
            return storedKey;
        }
        catch
        {
            // After a successful move the pending path no longer exists, so the delete does
            // nothing and the key file stays.
            CryptographicOperations.ZeroMemory(masterKey);
            TryDeletePending(pendingPath);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
            if (protectedKey is not null)
                CryptographicOperations.ZeroMemory(protectedKey);
        }
    }

    /// <summary>
    /// The file size is bounded to 16 to 4112 bytes before any allocation. The entropy depends on
    /// the key path and the identity, so a key file copied to another path or identity fails to
    /// unwrap.
    /// </summary>
    private async Task<byte[]> ReadProtectedMasterKeyAsync(
        CancellationToken cancellationToken)
    {
        EnsureRegularFile(_keyPath, requireNonEmpty: true);
        byte[] fileBytes;
        await using (var stream = new FileStream(
            _keyPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            MaximumProtectedKeyLength,
            FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            if (stream.Length < KeyFileHeaderLength
                || stream.Length > KeyFileHeaderLength + MaximumProtectedKeyLength)
                throw CreateProtectionException();

            EnsureRegularFile(_keyPath, requireNonEmpty: true);
            // The cast cannot overflow because the length was bounded to at most 4112 above.
            fileBytes = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(fileBytes, cancellationToken).ConfigureAwait(false);
        }

        var entropy = CreateProtectionEntropy(_keyPath, _identitySha256);
        byte[]? protectedKey = null;
        byte[]? unprotected = null;
        try
        {
            protectedKey = ParseProtectedKey(fileBytes);
            unprotected = BridgeSecretProtection.Current.Unprotect(protectedKey, entropy);
            if (unprotected.Length != MasterKeyLength)
                throw CreateProtectionException();
            // Ownership moves to the caller. Nulling the local keeps the finally block from
            // zeroing the returned array.
            var result = unprotected;
            unprotected = null;
            return result;
        }
        catch (CryptographicException exception)
        {
            throw CreateProtectionException(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileBytes);
            CryptographicOperations.ZeroMemory(entropy);
            if (protectedKey is not null)
                CryptographicOperations.ZeroMemory(protectedKey);
            if (unprotected is not null)
                CryptographicOperations.ZeroMemory(unprotected);
        }
    }

    /// <summary>
    /// Example: a 200-byte wrapped key gives a 216-byte file. Bytes 0–7 hold the magic, bytes 8–11
    /// the version 1, bytes 12–15 the value 200, and the key follows.
    /// </summary>
    private static byte[] CreateKeyFileBytes(ReadOnlySpan<byte> protectedKey)
    {
        var bytes = new byte[KeyFileHeaderLength + protectedKey.Length];
        KeyFileMagic.CopyTo(bytes, 0);
        BinaryPrimitives.WriteInt32LittleEndian(
            bytes.AsSpan(sizeof(long), sizeof(int)),
            KeyFileVersion);
        BinaryPrimitives.WriteInt32LittleEndian(
            bytes.AsSpan(sizeof(long) + sizeof(int), sizeof(int)),
            protectedKey.Length);
        protectedKey.CopyTo(bytes.AsSpan(KeyFileHeaderLength));
        return bytes;
    }

    /// <summary>
    /// This checks the magic, the version, a declared length of 1 to 4096, and an exact total size,
    /// so trailing or missing bytes count as corruption. InvalidDataException is thrown instead of
    /// the protection exception.
    /// </summary>
    private static byte[] ParseProtectedKey(ReadOnlySpan<byte> fileBytes)
    {
        if (fileBytes.Length < KeyFileHeaderLength
            || !fileBytes[..KeyFileMagic.Length].SequenceEqual(KeyFileMagic)
            || BinaryPrimitives.ReadInt32LittleEndian(
                   fileBytes.Slice(sizeof(long), sizeof(int)))
               != KeyFileVersion)
            throw new InvalidDataException(
                "The encrypted edge bundle cache protected master key is corrupt.");

        var protectedLength = BinaryPrimitives.ReadInt32LittleEndian(
            fileBytes.Slice(sizeof(long) + sizeof(int), sizeof(int)));
        if (protectedLength is < 1 or > MaximumProtectedKeyLength
            || fileBytes.Length != KeyFileHeaderLength + protectedLength)
            throw new InvalidDataException(
                "The encrypted edge bundle cache protected master key is corrupt.");

        return fileBytes.Slice(KeyFileHeaderLength, protectedLength).ToArray();
    }

    /// <summary>
    /// CreateNew fails if the path already exists. The data is flushed through to disk before the
    /// caller moves the file into place.
    /// </summary>
    private static async Task WritePendingFileAsync(
        string path,
        ReadOnlyMemory<byte> bytes,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            MaximumProtectedKeyLength,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
        EnsureRegularFile(path, requireNonEmpty: true);
    }

    /// <summary>
    /// The domain, the uppercased full key path and the identity hash are joined with newlines and
    /// hashed with SHA-256. Uppercasing means paths differing only in case give the same entropy,
    /// matching the case-insensitive comparisons elsewhere.
    /// </summary>
    private static byte[] CreateProtectionEntropy(string keyPath, string identitySha256)
    {
        var canonical = Encoding.UTF8.GetBytes(
            ProtectionDomain + "\n" +
            Path.GetFullPath(keyPath).ToUpperInvariant() + "\n" + identitySha256);
        try
        {
            return SHA256.HashData(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// The device id must already be in normalized form: the normalized output must equal the
    /// input. Two spellings of one device therefore cannot produce different associated data. The
    /// JSON is compact with a fixed property order. Renaming or reordering properties changes the
    /// bytes and breaks decryption of existing entries.
    /// </summary>
    private static byte[] CreateAssociatedData(
        HybridEdgeBundleCacheEncryptionBinding binding,
        string identitySha256)
    {
        ArgumentNullException.ThrowIfNull(binding);
        binding.Key.Validate();
        if (!HasSafeNodeId(binding.NodeId)
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                binding.DeviceId,
                out var normalizedDeviceId)
            || !string.Equals(binding.DeviceId, normalizedDeviceId, StringComparison.Ordinal))
            throw CreateProtectionException();

        var buffer = new ArrayBufferWriter<byte>(1024);
        using (var json = new Utf8JsonWriter(
                   buffer,
                   new JsonWriterOptions
                   {
                       Indented = false,
                       SkipValidation = false
                   }))
        {
            json.WriteStartObject();
            json.WriteString("domain", EncryptionDomain);
            json.WriteString("bridgeIdentitySha256", identitySha256);
            // This version number belongs with the ".v2" EncryptionDomain and is authenticated
            // with it.
            json.WriteNumber("encryptionVersion", 2);
            json.WriteString("bundleType", binding.Key.BundleType);
            json.WriteNumber("businessId", binding.Key.BusinessId);
            json.WriteString("nodeId", binding.NodeId);
            json.WriteString("deviceId", binding.DeviceId);
            // A missing branch is written as an explicit null, so the property set is identical
            // for every payload.
            if (binding.Key.BranchId is { } branchId)
                json.WriteNumber("branchId", branchId);
            else
                json.WriteNull("branchId");
            json.WriteString("userScopeSha256", binding.Key.UserScopeSha256);
            json.WriteNumber("roleVersion", binding.Key.RoleVersion);
            json.WriteNumber("contractVersion", binding.ContractVersion);
            json.WriteString("snapshotVersion", binding.SnapshotVersion);
            json.WriteString("issuedAtUtc", binding.IssuedAtUtc);
            json.WriteString("freshUntilUtc", binding.FreshUntilUtc);
            json.WriteString("staleUntilUtc", binding.StaleUntilUtc);
            json.WriteString("payloadSha256", binding.PayloadSha256);
            json.WriteString("signingKeyId", binding.SigningKeyId);
            json.WriteString("responseETag", binding.ResponseETag);
            json.WriteString("responseSha256", binding.ResponseSha256);
            json.WriteString("verifiedAtUtc", binding.VerifiedAtUtc);
            json.WriteEndObject();
            json.Flush();
        }

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The key file sits in the same directory as the database's full path.
    /// </summary>
    private static string ResolveKeyPath(
        string? databasePath,
        string identitySha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var databaseFullPath = Path.GetFullPath(databasePath);
        var directory = Path.GetDirectoryName(databaseFullPath)
                        ?? throw CreateProtectionException();
        return ResolveConfinedPath(
            directory,
            KeyFilePrefix + identitySha256 + KeyFileSuffix);
    }

    /// <summary>
    /// The given database path must match the configured one, compared case-insensitively after
    /// full-path resolution. The business id must be above zero, the device id a non-empty GUID,
    /// and the trimmed node id must pass HasSafeNodeId.
    /// </summary>
    private static CacheIdentity ResolveIdentity(
        string? databasePath,
        ConfigurationService configurationService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var canonicalDatabasePath = Path.GetFullPath(
            configurationService.GetLocalNodeDatabasePath());
        if (!string.Equals(
                Path.GetFullPath(databasePath),
                canonicalDatabasePath,
                StringComparison.OrdinalIgnoreCase))
            throw CreateProtectionException();

        var configuration = configurationService.GetConfiguration();
        configuration.LocalNode.EnsureDefaults();
        var nodeId = configuration.LocalNode.NodeId?.Trim() ?? string.Empty;
        if (configuration.BusinessId is not > 0
            || configuration.DeviceId is not { } deviceId
            || deviceId == Guid.Empty
            || !HasSafeNodeId(nodeId))
            throw CreateProtectionException();

        return new CacheIdentity(
            configuration.BusinessId.Value,
            deviceId,
            nodeId);
    }

    /// <summary>
    /// Allowed node ids are 1 to 128 ASCII letters, digits, '-', '_', '.' or ':'. Example:
    /// "node-01" passes, while "node 01" fails because of the space, and non-ASCII letters fail
    /// because the ranges are explicit.
    /// </summary>
    private static bool HasSafeNodeId(string nodeId) =>
        nodeId.Length is >= 1 and <= 128 && nodeId.All(
            static character =>
                (character is >= 'A' and <= 'Z')
                || (character is >= 'a' and <= 'z')
                || (character is >= '0' and <= '9')
                || character is '-' or '_' or '.' or ':');

    /// <summary>
    /// The fields are joined with newlines: the business id in invariant form (42 becomes "42"),
    /// the device id in "N" form (32 hex digits, no hyphens) and the node id. The result is 64
    /// lowercase hex characters.
    /// </summary>
    private static string CreateIdentitySha256(CacheIdentity identity)
    {
        var canonical = Encoding.UTF8.GetBytes(
            ProtectionDomain + "\n" +
            identity.BusinessId.ToString(CultureInfo.InvariantCulture) + "\n" +
            identity.DeviceId.ToString("N") + "\n" +
            identity.NodeId);
        try
        {
            return Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// The combined path must sit directly in the directory. A name such as "..\x" or one
    /// containing separators resolves elsewhere and is refused.
    /// </summary>
    private static string ResolveConfinedPath(string storageDirectory, string fileName)
    {
        var directoryPath = Path.GetFullPath(storageDirectory);
        var path = Path.GetFullPath(Path.Combine(directoryPath, fileName));
        var parent = Path.GetDirectoryName(path);
        if (!string.Equals(parent, directoryPath, StringComparison.OrdinalIgnoreCase))
            throw CreateProtectionException();
        return path;
    }

    /// <summary>
    /// The directory is created, then every ancestor up to the root is checked. A reparse point or
    /// non-directory anywhere in the chain throws.
    /// </summary>
    private static void EnsureRegularStorageDirectory(string storageDirectory)
    {
        Directory.CreateDirectory(storageDirectory);
        for (var item = new DirectoryInfo(Path.GetFullPath(storageDirectory));
             item is not null;
             item = item.Parent)
        {
            var attributes = File.GetAttributes(item.FullName);
            if ((attributes & FileAttributes.Directory) == 0
                || (attributes & FileAttributes.ReparsePoint) != 0)
                throw CreateProtectionException();
        }
    }

    /// <summary>
    /// A missing path makes GetAttributes throw FileNotFoundException, an IOException, which
    /// LoadOrCreateMasterKeyAsync wraps.
    /// </summary>
    private static void EnsureRegularFile(string path, bool requireNonEmpty)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
            throw CreateProtectionException();
        if (requireNonEmpty && new FileInfo(path).Length <= 0)
            throw CreateProtectionException();
    }

    /// <summary>
    /// Directories count as existing, so a directory at a file path is detected instead of being
    /// treated as absent.
    /// </summary>
    private static bool PathEntryExists(string path) =>
        File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Errors are swallowed so cleanup cannot replace the exception that triggered it.
    /// </summary>
    private static void TryDeletePending(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every failure yields the same fixed message, so callers cannot tell which check failed.
    /// </summary>
    private static HybridEdgeBundleCacheProtectionException CreateProtectionException(
        Exception? _ = null) =>
        new("The encrypted edge bundle cache protection boundary is unavailable.");

    /// <summary>
    /// This is an immutable business, device and node triple. Its ToString hides the values.
    /// </summary>
    private sealed class CacheIdentity
    {
        public CacheIdentity(long businessId, Guid deviceId, string nodeId)
        {
            BusinessId = businessId;
            DeviceId = deviceId;
            NodeId = nodeId;
        }

        internal long BusinessId { get; }
        internal Guid DeviceId { get; }
        internal string NodeId { get; }

        public override string ToString() =>
            "CacheIdentity { Identity = [PROTECTED] }";
    }
}
