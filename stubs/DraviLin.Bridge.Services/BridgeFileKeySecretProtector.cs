// Stand-in for Windows DPAPI (ProtectedData), which exists on Windows only: outside Windows the
// Bridge's secrets are sealed with AES-GCM under a random key kept in a file only this user may
// read. The entropy is bound as associated data, as DPAPI binds it.
using System.IO;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed class BridgeFileKeySecretProtector : IBridgeSecretProtector
{
    internal static readonly BridgeFileKeySecretProtector Instance = new();

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly Lazy<byte[]> _key = new(LoadOrCreateKey);

    private BridgeFileKeySecretProtector()
    {
    }

    public BridgeSecretProtectionScope Scope => BridgeSecretProtectionScope.CurrentUser;

    public byte[] Protect(byte[] plaintext, byte[]? entropy = null)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // The sealed value is the 12-byte nonce, then the 16-byte tag, then the ciphertext, so it
        // is 28 bytes longer than the plaintext. Unlike a DPAPI blob, it is sealed under the key
        // file's own key, so neither can open what the other sealed.
        var sealedValue = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = sealedValue.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plaintext, sealedValue.AsSpan(NonceSize + TagSize), sealedValue.AsSpan(NonceSize, TagSize), entropy);
        return sealedValue;
    }

    public byte[] Unprotect(byte[] protectedValue, byte[]? entropy = null)
    {
        ArgumentNullException.ThrowIfNull(protectedValue);
        if (protectedValue.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The protected value is too short.");
        }

        var plaintext = new byte[protectedValue.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Decrypt(
            protectedValue.AsSpan(0, NonceSize),
            protectedValue.AsSpan(NonceSize + TagSize),
            protectedValue.AsSpan(NonceSize, TagSize),
            plaintext,
            entropy);
        return plaintext;
    }

    private static byte[] LoadOrCreateKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DraviLin", "Bridge");
        var path = Path.Combine(directory, "secret-protection.key");
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew,
                   Access = FileAccess.Write,
                   UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            stream.Write(key);
        }

        return key;
    }
}
