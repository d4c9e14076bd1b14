using System;

namespace DraviLin.Bridge.Services;

    /// <summary>
    /// Service-only lifecycle projection for the exclusive hybrid Edge operation
    /// runner.  It persists no payment content, signature, DTU body or Edge token
    /// and exposes only restart, retry, quarantine, discard-decision and healthy counters.
    /// </summary>
    /// <param name="BusinessId">Positive restaurant identifier.</param>
    /// <param name="NodeId">Stable Edge node identifier.</param>
    /// <param name="OperationStoreIdentitySha256">Hash of the Bridge-owned store and schema identity.</param>
    /// <param name="LegacyDatabasePathSha256">Hash of the historical SQLite path.</param>
    /// <param name="LegacyFileIdentitySha256">Hash of historical DB/WAL/SHM content versions.</param>
    /// <param name="LegacyEvidenceSha256">Hash of evidence-of-absence or sanitized custody receipt.</param>
    /// <param name="LegacySyncCount">Imported or absence-ruled legacy sync-outbox rows; never guessed as delivered.</param>
    /// <param name="LegacyCommandCount">Imported or absence-ruled historical local_commands rows.</param>
    /// <param name="CurrentCommandCount">Commands currently in the exclusive hybrid lifecycle.</param>
    /// <param name="PrintCount">Print jobs recorded against Edge operations.</param>
    /// <param name="ConflictCount">Accepted business-conflict decisions.</param>
    /// <param name="QuarantineCount">Quarantine entries plus exact discard decisions.</param>
    /// <param name="DiscardAccepted">True after explicit tax/restore discard acceptance; not a payment fact.</param>
    /// <param name="AcceptanceChallengeSha256">Server/custodian challenge or durable business-ack hash.</param>
    /// <param name="Status">Closed status taxonomy: evidence-absence-present, restart-replay-passed, lifecycle-healthy.</param>
    /// <param name="RecordedAtUtc">UTC time of the safe lifecycle projection.</param>
    internal sealed record HybridEdgeBridgeOperationLifecycleSnapshot(
        int BusinessId,
        string NodeId,
        string OperationStoreIdentitySha256,
        string LegacyDatabasePathSha256,
        string LegacyFileIdentitySha256,
        string LegacyEvidenceSha256,
        int LegacySyncCount,
        int LegacyCommandCount,
        int CurrentCommandCount,
        int PrintCount,
        int ConflictCount,
        int QuarantineCount,
        bool DiscardAccepted,
        string AcceptanceChallengeSha256,
        string Status,
        DateTimeOffset RecordedAtUtc);
