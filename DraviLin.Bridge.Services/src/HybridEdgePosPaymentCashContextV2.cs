/*
 * Builds the cash context for a POS cash payment, with a ready time and an expiry that both fall
 * inside the capability lease and the fence window. ReadyAt checks before it constructs anything.
 * It adjusts the trusted time with HybridEdgeBrowserCommandTimestampFloorV1.CeilingToMillisecond
 * and tests that timestamp against both windows with IsCommandTimestampWithinAuthority. It throws
 * rather than return a context that is not yet valid or already expired.
 */
using System;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgePosPaymentCashContextV2
    {
        public HybridEdgePosPaymentCashContextV2(
            string RegisterSyncId,
            string CashShiftSyncId,
            long RegisterEpoch,
            long CashShiftVersion,
            decimal ExpectedClosingAmount,
            DateTimeOffset ReadyAtUtc,
            DateTimeOffset ExpiresAtUtc,
            string FenceGenerationId)
        {
            this.RegisterSyncId = RegisterSyncId;
            this.CashShiftSyncId = CashShiftSyncId;
            this.RegisterEpoch = RegisterEpoch;
            this.CashShiftVersion = CashShiftVersion;
            this.ExpectedClosingAmount = ExpectedClosingAmount;
            this.ReadyAtUtc = ReadyAtUtc;
            this.ExpiresAtUtc = ExpiresAtUtc;
            this.FenceGenerationId = FenceGenerationId;
        }

        public string RegisterSyncId { get; init; }

        public string CashShiftSyncId { get; init; }

        public long RegisterEpoch { get; init; }

        public long CashShiftVersion { get; init; }

        public decimal ExpectedClosingAmount { get; init; }

        public DateTimeOffset ReadyAtUtc { get; init; }

        public DateTimeOffset ExpiresAtUtc { get; init; }

        public string FenceGenerationId { get; init; }

        /// <summary>
        /// Defaults to "TRY" unless an initializer sets it. ReadyAt also maps a null currencyCode
        /// to "TRY".
        /// </summary>
        internal string CurrencyCode { get; init; } = "TRY";

        internal static HybridEdgePosPaymentCashContextV2 ReadyAt(
            string registerSyncId,
            string cashShiftSyncId,
            long registerEpoch,
            long cashShiftVersion,
            decimal expectedClosingAmount,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            DateTimeOffset fenceNotBeforeUtc,
            DateTimeOffset fenceExpiresAtUtc,
            string fenceGenerationId,
            DateTimeOffset trustedReadyAtUtc,
            string currencyCode = null)
        {
            ArgumentNullException.ThrowIfNull(lease);
            // The adjusted value, not trustedReadyAtUtc itself, is both checked and stored as
            // ReadyAtUtc, so the stored time is exactly the one that was validated.
            var commandCreatedAtUtc =
                HybridEdgeBrowserCommandTimestampFloorV1.CeilingToMillisecond(
                    trustedReadyAtUtc);
            if (!IsCommandTimestampWithinAuthority(
                commandCreatedAtUtc,
                lease.NotBeforeUtc,
                lease.ExpiresAtUtc,
                fenceNotBeforeUtc,
                fenceExpiresAtUtc))
            {
                // The exception names lease even when only the fence window rejects the timestamp.
                throw new ArgumentException(
                    "The cash-payment child authority is not ready at trusted time.",
                    nameof(lease));
            }
            // The context expires at the earlier of the two windows. For example, a lease ending
            // 12:10 and a fence ending 12:05 give 12:05.
            var expiresAtUtc = lease.ExpiresAtUtc < fenceExpiresAtUtc
                ? lease.ExpiresAtUtc
                : fenceExpiresAtUtc;
            return new HybridEdgePosPaymentCashContextV2(
                registerSyncId,
                cashShiftSyncId,
                registerEpoch,
                cashShiftVersion,
                expectedClosingAmount,
                commandCreatedAtUtc,
                expiresAtUtc,
                fenceGenerationId)
            {
                CurrencyCode = currencyCode ?? "TRY"
            };
        }

        /// <summary>
        /// Each window is half-open: a timestamp equal to a NotBefore passes and one equal to an
        /// ExpiresAt fails. All five values must first pass IsStrictUtc, so any value failing that
        /// check rejects the command wherever it falls.
        /// </summary>
        internal static bool IsCommandTimestampWithinAuthority(
            DateTimeOffset commandCreatedAtUtc,
            DateTimeOffset leaseNotBeforeUtc,
            DateTimeOffset leaseExpiresAtUtc,
            DateTimeOffset fenceNotBeforeUtc,
            DateTimeOffset fenceExpiresAtUtc) =>
            HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                commandCreatedAtUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                leaseNotBeforeUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                leaseExpiresAtUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                fenceNotBeforeUtc)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                fenceExpiresAtUtc)
            && commandCreatedAtUtc >= leaseNotBeforeUtc
            && commandCreatedAtUtc < leaseExpiresAtUtc
            && commandCreatedAtUtc >= fenceNotBeforeUtc
            && commandCreatedAtUtc < fenceExpiresAtUtc;
    }
}
