/*
 * Defines two JSON contract records for a point-of-sale cash shift: a state snapshot that callers
 * check by calling Validate, and a second-approval candidate that checks its fields in its
 * constructor, so deserializing bad JSON throws. Validate returns the same instance, so it can be
 * chained after construction.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserialization fails when the JSON carries a property this record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftLifecycleStateV1(
    string CashShiftStableSyncId,
    string RegisterStableSyncId,
    long Version,
    string UserId,
    string CurrencyCode,
    bool IsOpen,
    decimal OpeningAmount,
    decimal ExpectedClosingAmount,
    decimal ActualClosingAmount,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc)
{
    public PosCashShiftLifecycleStateV1 Validate()
    {
        PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(CashShiftStableSyncId, nameof(CashShiftStableSyncId));
        PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(RegisterStableSyncId, nameof(RegisterStableSyncId));
        PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(UserId, nameof(UserId));
        PosBundleContractGuardV1.ValidateCurrency(CurrencyCode, nameof(CurrencyCode));
        // A shift counts as open exactly when ClosedAtUtc is null. OpenedAtUtc must be set, and
        // both timestamps need a zero offset, so a non-UTC value fails even if it names the same
        // instant.
        if (Version <= 0 || !ValidMoney(OpeningAmount) || !ValidMoney(ExpectedClosingAmount) || !ValidMoney(ActualClosingAmount)
            || OpenedAtUtc == default || OpenedAtUtc.Offset != TimeSpan.Zero
            || ClosedAtUtc.HasValue && ClosedAtUtc.Value.Offset != TimeSpan.Zero
            || IsOpen != !ClosedAtUtc.HasValue)
        {
            throw new ArgumentException("The cash-shift state is invalid.");
        }
        return this;
    }
    /// <summary>
    /// Bits 16 and up of GetBits element 3 hold the scale. 12.50m has scale 2 and passes, while
    /// 12.345m has scale 3 and fails.
    /// </summary>
    private static bool ValidMoney(decimal value) => value >= 0m && value <= 9999999.99m && (decimal.GetBits(value)[3] >> 16 & 0x7F) <= 2;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftSecondApprovalCandidateV1
{
    public string UserId { get; }
    public string DisplayName { get; }
    public int RoleVersion { get; }

    [JsonConstructor]
    public PosCashShiftSecondApprovalCandidateV1(string userId, string displayName, int roleVersion)
    {
        UserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(userId, nameof(userId));
        // The name must not be blank, must be at most 200 characters, must have no leading or
        // trailing whitespace, and must contain no control characters.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 200
            || !string.Equals(displayName, displayName.Trim(), StringComparison.Ordinal)
            || displayName.Any(char.IsControl))
        {
            throw new ArgumentException("The cash-shift approval candidate display name is invalid.", nameof(displayName));
        }
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        DisplayName = displayName;
        RoleVersion = roleVersion;
    }
}
