/*
 * Protects and unprotects byte arrays under a reported protection scope, with each call taking
 * optional extra entropy bytes.
 */
namespace DraviLin.Bridge.Services;

interface IBridgeSecretProtector
    {
        BridgeSecretProtectionScope Scope { get; }
        byte[] Protect(byte[] plaintext, byte[]? entropy = null);
        byte[] Unprotect(byte[] protectedValue, byte[]? entropy = null);
    }
