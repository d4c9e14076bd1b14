/*
 * Defines a record holding one POS register's cash-shift state at a point in time, and a validator
 * that parses that record from canonical UTF-8 JSON. Every construction path runs the same checks,
 * including JSON deserialization through the attributed constructor. The checks cover a fixed
 * header, UTC timestamps, a bounded window nested inside the register's and authority's validity,
 * a matching active shift, a two-decimal threshold and a sorted list of approval candidates. Once
 * built, the record is immutable. Its canonical bytes and SHA-256 come from the shared payload
 * canonicalizer. The validator caps the payload size before handing parsing and scope matching to
 * the generic bundle parser.
 */
using System.Runtime.CompilerServices;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail, so a payload cannot carry fields outside this
/// shape.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftLifecycleSnapshotPayloadV1
{
    public const int MaximumCanonicalPayloadBytes = 131072;
    public const int MaximumSecondApprovalCandidateCount = 128;
    /// <summary>
    /// The lifetime cap is shared with the branch authority state, so a snapshot window can never
    /// be longer than an authority's lifetime.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime =
        HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;

    /// <summary>
    /// System.Text.Json binds to this constructor. The version and bundle type read from JSON must
    /// equal the constants that the computed properties write back, so a payload of any other
    /// contract or version is rejected here.
    /// </summary>
    [JsonConstructor]
    public PosCashShiftLifecycleSnapshotPayloadV1(
        int contractVersion,
        string bundleType,
        PosCashRegisterFenceScopeV2 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        PosCashShiftLifecycleRegisterV1 register,
        PosCashShiftLifecycleAuthorityV1 authority,
        PosCashShiftLifecycleStateV1? activeShift,
        bool hasMultipleActiveShifts,
        bool hasUntrustedCashMovementHistory,
        decimal secondApprovalThreshold,
        ImmutableArray<PosCashShiftSecondApprovalCandidateV1> secondApprovalCandidates)
    {
        if (
            contractVersion != 1
            || bundleType != "pos-cash-shift-lifecycle-snapshot-v1")
        {
            throw new ArgumentException("The cash-shift lifecycle snapshot header is invalid.");
        }

        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        SnapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            snapshotSyncId,
            nameof(snapshotSyncId));
        if (snapshotVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshotVersion));
        }

        SnapshotVersion = snapshotVersion;
        CapturedAtUtc = RequireUtc(capturedAtUtc);
        ExpiresAtUtc = RequireUtc(expiresAtUtc);
        // The window must be non-empty and no longer than MaximumLifetime, so equal capture and
        // expiry times are rejected.
        if (ExpiresAtUtc <= CapturedAtUtc || ExpiresAtUtc - CapturedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("The snapshot window is invalid.");
        }

        // The stored register and active shift are the values returned by their own Validate
        // calls, not the raw arguments.
        Register = (register ?? throw new ArgumentNullException(nameof(register))).Validate();
        Authority = authority ?? throw new ArgumentNullException(nameof(authority));
        ActiveShift = activeShift?.Validate();
        // Binds the snapshot to its parts. Its window must start no earlier than the register's
        // issue time and the authority's not-before time, and end no later than either expiry. An
        // active shift must belong to this register. The threshold must lie between 0 and
        // 999999999.99 with a decimal scale of at most two. The scale sits in bits 16 to 23 of the
        // fourth GetBits element, so 10.10m passes while 10.125m and even 10.100m (scale 3) fail.
        if (
            CapturedAtUtc < Register.IssuedAtUtc
            || CapturedAtUtc < Authority.NotBeforeUtc
            || ExpiresAtUtc > Register.ExpiresAtUtc
            || ExpiresAtUtc > Authority.ExpiresAtUtc
            || ActiveShift is not null && ActiveShift.RegisterStableSyncId != Register.RegisterStableSyncId
            || secondApprovalThreshold < decimal.Zero
            || secondApprovalThreshold > 999999999.99m
            || (decimal.GetBits(secondApprovalThreshold)[3] >> 16 & 0x7F) > 2)
        {
            throw new ArgumentException("The cash-shift lifecycle snapshot bindings are invalid.");
        }

        HasMultipleActiveShifts = hasMultipleActiveShifts;
        HasUntrustedCashMovementHistory = hasUntrustedCashMovementHistory;
        SecondApprovalThreshold = secondApprovalThreshold;
        SecondApprovalCandidates = ValidateSecondApprovalCandidates(
            secondApprovalCandidates,
            Scope.UserId);
    }

    /// <summary>
    /// Constructor for code that builds a snapshot directly. It supplies the fixed header so
    /// callers cannot pass a wrong one, and every check still runs in the main constructor.
    /// </summary>
    public PosCashShiftLifecycleSnapshotPayloadV1(
        PosCashRegisterFenceScopeV2 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        PosCashShiftLifecycleRegisterV1 register,
        PosCashShiftLifecycleAuthorityV1 authority,
        PosCashShiftLifecycleStateV1? activeShift,
        bool hasMultipleActiveShifts,
        bool hasUntrustedCashMovementHistory,
        decimal secondApprovalThreshold,
        ImmutableArray<PosCashShiftSecondApprovalCandidateV1> secondApprovalCandidates)
        : this(
            1,
            "pos-cash-shift-lifecycle-snapshot-v1",
            scope,
            snapshotSyncId,
            snapshotVersion,
            capturedAtUtc,
            expiresAtUtc,
            register,
            authority,
            activeShift,
            hasMultipleActiveShifts,
            hasUntrustedCashMovementHistory,
            secondApprovalThreshold,
            secondApprovalCandidates)
    {
    }

    /// <summary>
    /// Computed rather than stored, so serialized output always carries the same header that the
    /// main constructor demanded on input.
    /// </summary>
    public int ContractVersion => 1;

    public string BundleType => "pos-cash-shift-lifecycle-snapshot-v1";

    public PosCashRegisterFenceScopeV2 Scope { get; }

    public string SnapshotSyncId { get; }

    public long SnapshotVersion { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }

    public PosCashShiftLifecycleRegisterV1 Register { get; }

    public PosCashShiftLifecycleAuthorityV1 Authority { get; }

    public PosCashShiftLifecycleStateV1? ActiveShift { get; }

    /// <summary>
    /// Required in JSON, so a missing flag fails deserialization instead of silently reading as
    /// false.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public bool HasMultipleActiveShifts { get; private init; }

    [JsonInclude]
    [JsonRequired]
    public bool HasUntrustedCashMovementHistory { get; private init; }

    public decimal SecondApprovalThreshold { get; }

    public ImmutableArray<PosCashShiftSecondApprovalCandidateV1> SecondApprovalCandidates { get; }

    /// <summary>
    /// Both the canonical bytes and the hash come from the shared payload canonicalizer rather than
    /// from default serializer settings.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() =>
        PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    /// <summary>
    /// Rejects default(DateTimeOffset) and any non-zero offset. A time written as 12:00+02:00 fails
    /// even though it names the same instant as 10:00Z, so only explicit UTC values are stored.
    /// </summary>
    private static DateTimeOffset RequireUtc(DateTimeOffset value)
    {
        if (value == default || value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Canonical UTC is required.");
        }

        return value;
    }

    /// <summary>
    /// Accepts an empty list but not a default array or more than 128 entries. Candidates must be
    /// non-null, must exclude closerUserId, and must be in strictly ascending ordinal UserId order,
    /// which also rules out duplicates: ["a","b"] passes, while ["b","a"] and ["a","a"] fail. The
    /// input array is returned unchanged.
    /// </summary>
    private static ImmutableArray<PosCashShiftSecondApprovalCandidateV1>
        ValidateSecondApprovalCandidates(
            ImmutableArray<PosCashShiftSecondApprovalCandidateV1> values,
            string closerUserId)
    {
        if (
            values.IsDefault
            || values.Length > MaximumSecondApprovalCandidateCount)
        {
            throw new ArgumentException(
                "The cash-shift approval candidate set is invalid.",
                nameof(values));
        }

        string? previous = null;
        foreach (var candidate in values)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            if (
                string.Equals(candidate.UserId, closerUserId, StringComparison.Ordinal)
                || previous is not null
                && string.CompareOrdinal(previous, candidate.UserId) >= 0)
            {
                throw new ArgumentException(
                    "The cash-shift approval candidate set is not canonical.",
                    nameof(values));
            }

            previous = candidate.UserId;
        }

        return values;
    }

    /// <summary>
    /// Written by hand in place of the record's generated ToString. PrintMembers always returns
    /// true, so a space always precedes the closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PosCashShiftLifecycleSnapshotPayloadV1));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ContractVersion = ");
        builder.Append(ContractVersion.ToString());
        builder.Append(", BundleType = ");
        builder.Append(BundleType);
        builder.Append(", Scope = ");
        builder.Append(Scope);
        builder.Append(", SnapshotSyncId = ");
        builder.Append(SnapshotSyncId);
        builder.Append(", SnapshotVersion = ");
        builder.Append(SnapshotVersion.ToString());
        builder.Append(", CapturedAtUtc = ");
        builder.Append(CapturedAtUtc.ToString());
        builder.Append(", ExpiresAtUtc = ");
        builder.Append(ExpiresAtUtc.ToString());
        builder.Append(", Register = ");
        builder.Append(Register);
        builder.Append(", Authority = ");
        builder.Append(Authority);
        builder.Append(", ActiveShift = ");
        builder.Append(ActiveShift);
        builder.Append(", HasMultipleActiveShifts = ");
        builder.Append(HasMultipleActiveShifts.ToString());
        builder.Append(", HasUntrustedCashMovementHistory = ");
        builder.Append(HasUntrustedCashMovementHistory.ToString());
        builder.Append(", SecondApprovalThreshold = ");
        builder.Append(SecondApprovalThreshold.ToString());
        builder.Append(", SecondApprovalCandidates = ");
        builder.Append(SecondApprovalCandidates.ToString());
        return true;
    }
}

/// <summary>
/// Entry point for raw payload bytes. Empty input, or input longer than
/// MaximumCanonicalPayloadBytes, throws ArgumentOutOfRangeException before any parsing. Otherwise
/// the generic parser receives the expected business id, user-scope hash and role version, along
/// with selectors that read the same three values from the parsed Scope.
/// </summary>
public static class PosCashShiftLifecycleSnapshotPayloadV1Validator
{
    public static PosCashShiftLifecycleSnapshotPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        if (canonicalUtf8Json.IsEmpty
            || canonicalUtf8Json.Length > PosCashShiftLifecycleSnapshotPayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        }

        return PosBundlePayloadParserV1.ParseAndValidate<PosCashShiftLifecycleSnapshotPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            value => value.Scope.BusinessId,
            value => value.Scope.UserScopeSha256,
            value => value.Scope.RoleVersion);
    }
}
