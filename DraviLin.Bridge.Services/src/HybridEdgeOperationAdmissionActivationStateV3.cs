/*
 * Holds one edge node's admission activation as an immutable value: identities, key generation,
 * signing key, hashes, validity window and receipt bytes.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality compares the ImmutableArray byte fields by their underlying array reference, not
/// by content.
/// </summary>
internal sealed record HybridEdgeOperationAdmissionActivationStateV3(
    int BusinessId,
    string NodeId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    long KeyGeneration,
    string ClockEpochId,
    string SigningKeyId,
    ImmutableArray<byte> SigningPublicKeySpki,
    string GenesisAdmissionRecordSha256,
    DateTimeOffset TrustedTimeFloorUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string ServerSigningKeyId,
    string ActivationReceiptSha256,
    ImmutableArray<byte> ActivationReceiptBytes);
