/*
 * Holds the session resume recovery state that HybridEdgeConfiguration persists as
 * SessionResumePending, pairing a recovery request and its descriptor with a token commitment,
 * replacement device token and API URL.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The first six values are required; the challenge, completion and rotation values default to
/// null, so a with-expression copy can fill them in.
/// </summary>
public sealed record BridgeSessionResumePendingStateV1(
    Guid RecoveryRequestId,
    DraviLin.Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor,
    string TokenCommitmentSha256,
    string ReplacementDeviceToken,
    string ApiUrl,
    DateTimeOffset CreatedAtUtc,
    string? ChallengeCanonicalBase64Url = null,
    string? CompletionReceiptCanonicalBase64Url = null,
    DateTimeOffset? CompletedAtUtc = null,
    Guid? RotationRequestId = null,
    string? RotationCurrentKeyProofSignature = null,
    string? RotationDrainFenceCanonicalBase64Url = null,
    string? RotationChallengeCanonicalBase64Url = null,
    string? SuccessorProofCanonicalBase64Url = null);
