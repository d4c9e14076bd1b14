/*
 * Caches plaintext from BridgeSecretProtection for two minutes, keyed by user identity and SHA-256
 * hashes of the ciphertext and entropy, with caps of 4096 entries and 16 MiB. All shared state is
 * changed only under Gate, and Order holds keys in insertion order, so eviction removes the oldest
 * first and zeroes its bytes. Decryption runs outside the lock, and callers always receive their
 * own array.
 */
using System.Security.Cryptography;
using System.Security.Principal;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeProtectedReadCache
{
    private const int MaximumBytes = 16 * 1024 * 1024;
    private const int MaximumEntries = 4096;
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    private static readonly object Gate = new();
    private static readonly Dictionary<Key, Entry> Entries = [];
    private static readonly Queue<Key> Order = [];
    private static int _bytes;

    internal static byte[] Unprotect(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> entropy)
    {
        // Off Windows no SID exists; the process user's name keys the cache, as the file-key
        // protector seals per user.
        var sid = OperatingSystem.IsWindows() ? CurrentUserSid() : Environment.UserName;
        var key = new Key(sid, Convert.ToHexString(SHA256.HashData(ciphertext)), Convert.ToHexString(SHA256.HashData(entropy)));
        var now = Environment.TickCount64;
        lock (Gate)
        {
            Trim(now, incomingBytes: 0);
            // Returns a copy so a caller cannot alter or zero the cached bytes.
            if (Entries.TryGetValue(key, out var cached)) return cached.Plaintext.ToArray();
        }
        // Two threads may both decrypt the same key here; the ContainsKey check lets only the
        // first result be stored.
        var plaintext = BridgeSecretProtection.Current.Unprotect(ciphertext.ToArray(), entropy.ToArray());
        // Empty results and results larger than the whole byte budget are returned without
        // caching.
        if (plaintext.Length > 0 && plaintext.Length <= MaximumBytes)
        {
            lock (Gate)
            {
                now = Environment.TickCount64;
                if (!Entries.ContainsKey(key))
                {
                    Trim(now, plaintext.Length);
                    Entries.Add(key, new(plaintext.ToArray(), now));
                    Order.Enqueue(key);
                    _bytes += plaintext.Length;
                }
            }
        }
        return plaintext;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new CryptographicException("Windows identity is unavailable.");
    }

    private static void Trim(long now, int incomingBytes)
    {
        // Loops while the oldest entry is expired (120000 ms), the byte budget would be exceeded,
        // or an insert would pass the entry cap.
        while (Order.TryPeek(out var oldest) &&
               (incomingBytes > 0 && Entries.Count >= MaximumEntries ||
                _bytes + incomingBytes > MaximumBytes ||
                now - Entries[oldest].CreatedAt >= Lifetime.TotalMilliseconds))
        {
            Order.Dequeue();
            var old = Entries[oldest];
            Entries.Remove(oldest);
            _bytes -= old.Plaintext.Length;
            CryptographicOperations.ZeroMemory(old.Plaintext);
        }
    }

    private sealed record Key(string UserSid, string CiphertextSha256, string EntropySha256);
    private sealed record Entry(byte[] Plaintext, long CreatedAt);
}
