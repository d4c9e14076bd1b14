// Stand-in for the Windows CNG software key storage provider, which exists on Windows only:
// outside Windows a named P-256 signing key of operation admission is kept as its PKCS#8 private
// key, sealed by the Bridge's secret protector (BridgeFileKeySecretProtector outside Windows) with
// the key's name as associated data, in a file named after the key in a folder only this user may
// read. The Bridge's code opens it by name as it opens a CNG key.
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeNamedSigningKeyFileStore
{
    private static readonly ConditionalWeakTable<ECDsa, string> Names = new();

    internal static ECDsa Create(string name)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        try
        {
            Directory.CreateDirectory(Folder);
            using var stream = new FileStream(PathOf(name), new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            stream.Write(BridgeFileKeySecretProtector.Instance.Protect(pkcs8, Encoding.UTF8.GetBytes(name)));
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }

        Names.AddOrUpdate(key, name);
        return key;
    }

    internal static bool Exists(string name) => File.Exists(PathOf(name));

    internal static ECDsa Open(string name)
    {
        var pkcs8 = BridgeFileKeySecretProtector.Instance.Unprotect(File.ReadAllBytes(PathOf(name)), Encoding.UTF8.GetBytes(name));
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out _);
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }

        Names.AddOrUpdate(key, name);
        return key;
    }

    /// <summary>The name a key of this store was created or opened under; null for any other key.</summary>
    internal static string? NameOf(ECDsa key) => Names.TryGetValue(key, out var name) ? name : null;

    internal static void Delete(ECDsa key)
    {
        if (NameOf(key) is { } name)
        {
            File.Delete(PathOf(name));
        }
    }

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "DraviLin", "Bridge", "signing-keys");

    private static string PathOf(string name)
    {
        // Generated names are the admission prefix, a generation and lower-case hex only.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("The key name is not a file name.", nameof(name));
        }

        return Path.Combine(Folder, name + ".key");
    }
}
