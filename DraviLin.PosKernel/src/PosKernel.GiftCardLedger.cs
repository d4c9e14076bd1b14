/*
 * Declares three sealed records that only carry data: an inbound gift-card ledger command, a card
 * snapshot and a ledger entry snapshot. None of them holds logic or validation, and each
 * constructor stores its arguments unchanged. Every property is init-only, so a value can change
 * only through a with expression, which yields a new copy. Being records, two instances are equal
 * when all their properties are equal, so commands and snapshots compare by content rather than by
 * reference.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel
{
    // Immutable gift-card ledger command and snapshot carriers.

    /// <summary>Inbound gift-card ledger command.</summary>
    public sealed record PosGiftCardLedgerCommand
    {
        /// <summary>
        /// Copies each argument into the property of the same name with no checks, so null strings,
        /// a zero or negative Amount and any version or epoch value are kept exactly as passed;
        /// nothing in this record rejects them.
        /// </summary>
        public PosGiftCardLedgerCommand(
            PosGiftCardOperationKind OperationKind,
            string? CardStableSyncId,
            long ExpectedLedgerVersion,
            decimal Amount,
            string? CurrencyCode,
            string? CardCode,
            DateTimeOffset? ExpiryAtUtc,
            string? OrderStableSyncId,
            string? RelatedSourceOperationId,
            string? PermissionLeaseId,
            long AuthorizationFencingEpoch,
            string? OfflineFenceId,
            long OfflineFenceEpoch)
        {
            // The this prefix is needed because each parameter shares its property's name; without
            // it the line would assign the parameter to itself and leave the property at its
            // default.
            this.OperationKind = OperationKind;
            this.CardStableSyncId = CardStableSyncId;
            this.ExpectedLedgerVersion = ExpectedLedgerVersion;
            this.Amount = Amount;
            this.CurrencyCode = CurrencyCode;
            this.CardCode = CardCode;
            this.ExpiryAtUtc = ExpiryAtUtc;
            this.OrderStableSyncId = OrderStableSyncId;
            this.RelatedSourceOperationId = RelatedSourceOperationId;
            this.PermissionLeaseId = PermissionLeaseId;
            this.AuthorizationFencingEpoch = AuthorizationFencingEpoch;
            this.OfflineFenceId = OfflineFenceId;
            this.OfflineFenceEpoch = OfflineFenceEpoch;
        }

        /// <summary>
        /// Init-only setters allow assignment in the constructor, an object initializer or a with
        /// expression, but not after the instance is built.
        /// </summary>
        public PosGiftCardOperationKind OperationKind { get; init; }
        public string? CardStableSyncId { get; init; }
        public long ExpectedLedgerVersion { get; init; }
        /// <summary>
        /// Amount is decimal, so base-10 money values such as 0.10 are held exactly rather than
        /// approximated as a double would be.
        /// </summary>
        public decimal Amount { get; init; }
        public string? CurrencyCode { get; init; }
        public string? CardCode { get; init; }
        public DateTimeOffset? ExpiryAtUtc { get; init; }
        public string? OrderStableSyncId { get; init; }
        public string? RelatedSourceOperationId { get; init; }
        public string? PermissionLeaseId { get; init; }
        public long AuthorizationFencingEpoch { get; init; }
        public string? OfflineFenceId { get; init; }
        public long OfflineFenceEpoch { get; init; }
    }

    /// <summary>Gift-card authority snapshot.</summary>
    public sealed record PosGiftCardSnapshot
    {
        /// <summary>
        /// Stores its arguments unchanged, like the command constructor. Code is declared
        /// non-nullable, but that annotation is only a compile-time hint, so a null argument is
        /// still stored.
        /// </summary>
        public PosGiftCardSnapshot(
            string? SnapshotSha256,
            string? CardStableSyncId,
            int BusinessId,
            string? CurrencyCode,
            string Code,
            decimal InitialBalance,
            decimal CurrentBalance,
            bool IsActive,
            DateTimeOffset? ExpiryAtUtc)
        {
            this.SnapshotSha256 = SnapshotSha256;
            this.CardStableSyncId = CardStableSyncId;
            this.BusinessId = BusinessId;
            this.CurrencyCode = CurrencyCode;
            this.Code = Code;
            this.InitialBalance = InitialBalance;
            this.CurrentBalance = CurrentBalance;
            this.IsActive = IsActive;
            this.ExpiryAtUtc = ExpiryAtUtc;
        }

        public string? SnapshotSha256 { get; init; }
        public string? CardStableSyncId { get; init; }
        public int BusinessId { get; init; }
        public string? CurrencyCode { get; init; }
        public string Code { get; init; }
        /// <summary>
        /// InitialBalance and CurrentBalance are independent inputs; nothing here ties
        /// CurrentBalance to InitialBalance or keeps it within any range.
        /// </summary>
        public decimal InitialBalance { get; init; }
        public decimal CurrentBalance { get; init; }
        public bool IsActive { get; init; }
        public DateTimeOffset? ExpiryAtUtc { get; init; }
    }

    /// <summary>Gift-card ledger entry snapshot.</summary>
    public sealed record PosGiftCardLedgerEntrySnapshot
    {
        /// <summary>
        /// Stores each argument unchanged. ResultingBalance and ResultingLedgerVersion come from
        /// the caller and are not derived here from Amount, so a mismatched trio such as Amount 5
        /// with ResultingBalance 100 is accepted as given.
        /// </summary>
        public PosGiftCardLedgerEntrySnapshot(
            string? SourceOperationId,
            string? IdempotencyKey,
            PosGiftCardOperationKind OperationKind,
            decimal Amount,
            string? CurrencyCode,
            string? OrderStableSyncId,
            string? RelatedSourceOperationId,
            decimal ResultingBalance,
            long ResultingLedgerVersion,
            string? CommandSha256)
        {
            this.SourceOperationId = SourceOperationId;
            this.IdempotencyKey = IdempotencyKey;
            this.OperationKind = OperationKind;
            this.Amount = Amount;
            this.CurrencyCode = CurrencyCode;
            this.OrderStableSyncId = OrderStableSyncId;
            this.RelatedSourceOperationId = RelatedSourceOperationId;
            this.ResultingBalance = ResultingBalance;
            this.ResultingLedgerVersion = ResultingLedgerVersion;
            this.CommandSha256 = CommandSha256;
        }

        public string? SourceOperationId { get; init; }
        public string? IdempotencyKey { get; init; }
        public PosGiftCardOperationKind OperationKind { get; init; }
        public decimal Amount { get; init; }
        public string? CurrencyCode { get; init; }
        public string? OrderStableSyncId { get; init; }
        public string? RelatedSourceOperationId { get; init; }
        public decimal ResultingBalance { get; init; }
        public long ResultingLedgerVersion { get; init; }
        /// <summary>
        /// Held as a plain string with no format check; neither length nor hex casing is enforced.
        /// </summary>
        public string? CommandSha256 { get; init; }
    }
}
