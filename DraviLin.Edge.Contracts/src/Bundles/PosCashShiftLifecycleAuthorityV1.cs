using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Carries the JWT cash-shift lifecycle authority. A cashier shift identifier is not a cloud tenant or branch authority.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftLifecycleAuthorityV1
{
    /// <summary>Creates and validates a bounded-lifetime authority fence.</summary>
    /// <param name="snapshotSha256">The JWT-bound pre-shift safety snapshot digest.</param>
    /// <param name="leaseId">The shadow lease being overridden.</param>
    /// <param name="requiredPermission">The required permission.</param>
    /// <param name="capability">The capability being activated.</param>
    /// <param name="commandType">The lifecycle command.</param>
    /// <param name="engineVersion">The exact arithmetic engine version.</param>
    /// <param name="isRevoked">Whether the authority is already revoked.</param>
    /// <param name="fencingEpoch">The current authority fence.</param>
    /// <param name="minimumValidFencingEpoch">The minimum valid authority fence.</param>
    /// <param name="issuedAtUtc">The validator-minted issue time.</param>
    /// <param name="notBeforeUtc">The validity start.</param>
    /// <param name="expiresAtUtc">The validity end.</param>
    [JsonConstructor]
    public PosCashShiftLifecycleAuthorityV1(
        string snapshotSha256,
        string leaseId,
        string requiredPermission,
        string capability,
        string commandType,
        string engineVersion,
        bool isRevoked,
        long fencingEpoch,
        long minimumValidFencingEpoch,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        // Every check throws on the first invalid argument, so a partially built instance never
        // escapes the constructor.
        SnapshotSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(snapshotSha256, nameof(snapshotSha256));
        LeaseId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(leaseId, nameof(leaseId));
        RequiredPermission = RequireIdentity(requiredPermission, 128);
        Capability = RequireIdentity(capability, 128);
        CommandType = RequireIdentity(commandType, 128);
        EngineVersion = RequireIdentity(engineVersion, 128);
        FencingEpoch = RequireEpoch(fencingEpoch);
        MinimumValidFencingEpoch = RequireEpoch(minimumValidFencingEpoch);
        // An epoch below the minimum valid fence means a newer authority has superseded this one.
        // Equal epochs are accepted.
        if (FencingEpoch < MinimumValidFencingEpoch)
        {
            throw new ArgumentException("The cash-shift authority fence is stale.");
        }
        IssuedAtUtc = RequireUtc(issuedAtUtc);
        NotBeforeUtc = RequireUtc(notBeforeUtc);
        ExpiresAtUtc = RequireUtc(expiresAtUtc);
        // Issue and not-before must be the same instant, so the window opens at issue. The window
        // must be non-empty and no longer than the shared maximum authority lifetime. Example:
        // issued 10:00:00Z with a maximum of 5 minutes rejects an expiry of 10:05:01Z.
        if (NotBeforeUtc != IssuedAtUtc ||
            ExpiresAtUtc <= NotBeforeUtc ||
            ExpiresAtUtc - NotBeforeUtc > HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime)
        {
            throw new ArgumentException("The cash-shift authority window is invalid.");
        }
        // Revocation is only recorded, never rejected here, so a revoked authority still
        // constructs and callers must check IsRevoked themselves.
        IsRevoked = isRevoked;
    }

    /// <summary>Gets the JWT-bound snapshot digest.</summary>
    public string SnapshotSha256 { get; }
    /// <summary>Gets the overridden lease.</summary>
    public string LeaseId { get; }
    /// <summary>Gets the required permission.</summary>
    public string RequiredPermission { get; }
    /// <summary>Gets the capability.</summary>
    public string Capability { get; }
    /// <summary>Gets the command type.</summary>
    public string CommandType { get; }
    /// <summary>Gets the engine version.</summary>
    public string EngineVersion { get; }
    /// <summary>Gets whether the authority is revoked.</summary>
    [property: JsonInclude]
    [property: JsonRequired]
    public bool IsRevoked { get; private init; }
    /// <summary>Gets the current fence.</summary>
    public long FencingEpoch { get; }
    /// <summary>Gets the minimum valid fence.</summary>
    public long MinimumValidFencingEpoch { get; }
    /// <summary>Gets the UTC issue time.</summary>
    [property: JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset IssuedAtUtc { get; }
    /// <summary>Gets the UTC validity start.</summary>
    [property: JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset NotBeforeUtc { get; }
    /// <summary>Gets the UTC validity end.</summary>
    [property: JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// The value is returned unchanged, with no trimming or normalisation, once the
    /// bounded-identity guard accepts it.
    /// </summary>
    private static string RequireIdentity(string value, int maximumLength)
    {
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(value, maximumLength, nameof(value));
        return value;
    }

    private static long RequireEpoch(long value)
    {
        // Zero, negatives and long.MaxValue are rejected, so a valid epoch can always be
        // incremented without overflow.
        if (value <= 0 || value == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        return value;
    }

    private static DateTimeOffset RequireUtc(DateTimeOffset value)
    {
        // The default value and any non-zero offset are both rejected, so equal instants always
        // compare and serialize the same way. An instant at +02:00 fails even when it names the
        // same moment.
        if (value == default || value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Canonical UTC is required.");
        }
        return value;
    }
}
