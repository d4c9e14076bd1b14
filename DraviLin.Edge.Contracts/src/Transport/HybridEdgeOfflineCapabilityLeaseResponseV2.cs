using System;
using System.Linq;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Atomically issued, expiring capability authority. Stored operations can
/// replay without retaining a raw bridge token, and no domain change is merged.
/// </summary>
public sealed record HybridEdgeOfflineCapabilityLeaseResponseV2
{
    /// <summary>
    /// Upper bound on token length in UTF-16 chars; with the ASCII-only rule below this is also the
    /// byte length.
    /// </summary>
    private const int MaximumTokenLength = 8192;

    /// <summary>
    /// Versioned lease delivery contract understood by shipping clients.
    /// </summary>
    public const int CurrentContractVersion = 2;

    /// <param name="contractVersion">
    /// Must be <see cref="CurrentContractVersion"/>; clients reject the entire
    /// issuance envelope before importing domain artifacts if this value is
    /// missing or unsupported.
    /// </param>
    /// <param name="token">
    /// One exact ASCII opaque capability. It is never serialized endpoint/store
    /// input; protected Edge storage accepts only its server-side verifier hash.
    /// </param>
    /// <param name="scope">
    /// Exact authorization binding verified again before command evaluation.
    /// </param>
    public HybridEdgeOfflineCapabilityLeaseResponseV2(
        int contractVersion,
        string token,
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        if (contractVersion != CurrentContractVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The offline capability lease response version is invalid.");
        }

        // Rejects null, blank, over-length, padded, non-ASCII, control or inner-whitespace tokens,
        // so the stored value is exactly what the client presents.
        if (string.IsNullOrWhiteSpace(token)
            || token.Length > MaximumTokenLength
            || !string.Equals(token, token.Trim(), StringComparison.Ordinal)
            || token.Any(static character => !char.IsAscii(character) || char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            throw new ArgumentException("The offline capability lease token is invalid.", nameof(token));
        }

        ContractVersion = contractVersion;
        Token = token;
        // Version and token are checked before scope's null check, so a bad version or token is
        // reported first.
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    /// <summary>
    /// Contract version emitted by this server for the issuance response.
    /// </summary>
    public int ContractVersion { get; }

    /// <summary>
    /// Raw credential; ToString never prints it, but it is still a public property, so any
    /// serializer that reads properties will emit it.
    /// </summary>
    public string Token { get; }

    public HybridEdgeOfflineCapabilityLeaseScopeV2 Scope { get; }

    // Tokens are credentials even while they are unredeemed: suppress all
    // implicit listing across every heterogeneous boundary formatting hook.
    public override string ToString() => $"{nameof(HybridEdgeOfflineCapabilityLeaseResponseV2)} {{ " +
        $"ContractVersion = {ContractVersion}, Token = [REDACTED], " +
        "Scope = [REDACTED] }";
}
