/*
 * Two singleton protectors wrap DPAPI's ProtectedData, each fixed to one scope, and pass entropy
 * through unchanged. BridgeSecretProtectorSelection keeps one chosen protector under a lock. Use
 * sets it and refuses a different one afterwards, while the first read of Current fixes a default.
 * To get the machine scope, Use must therefore run before Current is first read.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

[SupportedOSPlatform("windows")]
internal sealed class BridgeUserSecretProtector : IBridgeSecretProtector
{
    /// <summary>
    /// The private constructor leaves one object per scope, which the ReferenceEquals check in Use
    /// depends on.
    /// </summary>
    internal static readonly BridgeUserSecretProtector Instance = new();

    private BridgeUserSecretProtector()
    {
    }

    public BridgeSecretProtectionScope Scope =>
        BridgeSecretProtectionScope.CurrentUser;

    public byte[] Protect(byte[] plaintext, byte[]? entropy)
    {
        // Output can be unprotected only under the same Windows user, and only with the same
        // entropy bytes.
        return ProtectedData.Protect(
            plaintext,
            entropy,
            DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedValue, byte[]? entropy)
    {
        return ProtectedData.Unprotect(
            protectedValue,
            entropy,
            DataProtectionScope.CurrentUser);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class BridgeMachineSecretProtector : IBridgeSecretProtector
{
    internal static readonly BridgeMachineSecretProtector Instance = new();

    private BridgeMachineSecretProtector()
    {
    }

    public BridgeSecretProtectionScope Scope =>
        BridgeSecretProtectionScope.LocalMachine;

    public byte[] Protect(byte[] plaintext, byte[]? entropy)
    {
        // Any account on the same machine can unprotect this output, given matching entropy.
        return ProtectedData.Protect(
            plaintext,
            entropy,
            DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(byte[] protectedValue, byte[]? entropy)
    {
        return ProtectedData.Unprotect(
            protectedValue,
            entropy,
            DataProtectionScope.LocalMachine);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class BridgeSecretProtectorSelection
{
    private readonly object _gate = new();
    private IBridgeSecretProtector? _selected;

    internal IBridgeSecretProtector Current
    {
        get
        {
            lock (_gate)
            {
                // Reading before any Use call locks in the per-user scope.
                // Outside Windows there is no DPAPI; the file-key stand-in seals instead.
                return _selected ??= OperatingSystem.IsWindows() ? BridgeUserSecretProtector.Instance : BridgeFileKeySecretProtector.Instance;
            }
        }
    }

    internal void Use(BridgeSecretProtectionScope scope)
    {
        // The scope is resolved before the lock is taken, so an out-of-range scope throws without
        // changing the selection.
        var protector = BridgeSecretProtectors.For(scope);
        lock (_gate)
        {
            // Repeating the same scope is allowed. On Windows, though, Use(LocalMachine) throws
            // once Current has been read, because the user protector is already held.
            if (_selected is not null && !ReferenceEquals(_selected, protector))
            {
                throw new InvalidOperationException(
                    "The Bridge secret protection scope is already chosen for this process.");
            }

            _selected = protector;
        }
    }
}
