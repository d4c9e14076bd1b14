/*
 * Checks a register record's sync id, currency, positive epoch and UTC issue-to-expiry window,
 * which may not exceed the branch authority's maximum lifetime. Validate either throws or returns
 * the same instance, so it can be chained after construction or deserialization.
 */
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Binds a cash-shift lifecycle authority to its exact hard-terminal register aggregate.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftLifecycleRegisterV1(
    string RegisterStableSyncId,
    string CurrencyCode,
    bool IsActive,
    long RegisterEpoch,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    public PosCashShiftLifecycleRegisterV1 Validate()
    {
        // The guard's return value is discarded, so the record keeps the id exactly as given.
        PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            RegisterStableSyncId,
            nameof(RegisterStableSyncId));
        PosBundleContractGuardV1.ValidateCurrency(CurrencyCode, nameof(CurrencyCode));
        // Expiry needs no default check: it must be UTC and strictly later than a non-default
        // issue time, so equal times such as 10:00 and 10:00 fail.
        if (RegisterEpoch <= 0 ||
            RegisterEpoch == long.MaxValue ||
            IssuedAtUtc == default ||
            IssuedAtUtc.Offset != TimeSpan.Zero ||
            ExpiresAtUtc.Offset != TimeSpan.Zero ||
            ExpiresAtUtc <= IssuedAtUtc ||
            ExpiresAtUtc - IssuedAtUtc > HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime)
        {
            throw new ArgumentException("The cash-shift register fence is invalid.");
        }
        return this;
    }
}
