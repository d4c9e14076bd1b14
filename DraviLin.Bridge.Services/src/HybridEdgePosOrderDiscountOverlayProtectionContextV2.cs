/*
 * Immutable record whose fields the protector hashes into entropy, so unprotecting needs exactly
 * the same values.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderDiscountOverlayProtectionContextV2(
    string OperationId,
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    long LocalSequence,
    string CommandSha256,
    string ResultSha256);
