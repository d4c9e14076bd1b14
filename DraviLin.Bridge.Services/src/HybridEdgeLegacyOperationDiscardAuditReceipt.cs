using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Non-secret audit fragment. The plaintext nonce and request/body
/// bytes are never embedded; only their SHA-256 binding hashes are retained.
/// </summary>
internal sealed record HybridEdgeLegacyOperationDiscardAuditReceipt(
    string ReceiptId,
    string ReceiptKind,
    string? ParentReceiptId,
    string CutoverOperationId,
    HybridEdgeLegacyOperationDiscardEvidence Evidence,
    string ChallengeSha256,
    string RequestSha256,
    string ScopeSha256,
    HybridEdgeLegacyOperationDiscardActor Actor,
    string FreshSchemaFingerprintSha256,
    string LifecycleStatus,
    string Outcome,
    DateTimeOffset RecordedAtUtc,
    DateTimeOffset? ExpiresAtUtc);
