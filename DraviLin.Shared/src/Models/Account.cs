/*
 * Describes a business's payment instrument, such as cash or a card, with its starting and current
 * balances, currency and active flag. IsDeleted with DeletedAt mark soft deletion, SyncId and
 * UpdatedAt serve local-first sync, and xmin acts as an optimistic concurrency token.
 */
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Cüzdan/hesap — nakit, kredi kartı, banka gibi fiziksel ya da
    /// mantıksal ödeme araçları.
    /// </summary>
    public class Account : ISoftDeletable, ILocalFirstSyncEntity
    {
        public int Id { get; set; }

        public int BusinessId { get; set; }
        public Business Business { get; set; } = null!;

        // ILocalFirstSyncEntity
        public Guid? SyncId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// New accounts default to Type "Cash" and Currency "TRY" when the caller sets neither.
        /// </summary>
        public string Type { get; set; } = "Cash";

        public string Name { get; set; } = string.Empty;

        public string Currency { get; set; } = "TRY";

        public decimal StartingBalance { get; set; }
        public decimal CurrentBalance { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public string? Description { get; set; }

        public ICollection<Transaction> Transactions { get; set; } = null!;

        [Timestamp]
        public uint xmin { get; set; }
    }
}
