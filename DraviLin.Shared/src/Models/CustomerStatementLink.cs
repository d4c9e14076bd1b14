using System;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Hash-only owner artifact for a customer's statement link.
/// This is deliberately not a CustomerTransaction and has no ledger debit
/// semantics.
/// </summary>
public sealed class CustomerStatementLink : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public int CustomerId { get; set; }

    /// <summary>
    /// Only the SHA-256 of the link token is stored, so a link cannot be rebuilt from this row.
    /// </summary>
    public string TokenSha256 { get; set; } = string.Empty;

    public DateOnly? PeriodStart { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string SourceOperationId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// A link can be treated as usable only while it is neither revoked nor past ExpiresAt.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public string? RevokedReason { get; set; }
    public DateTime? LastViewedAt { get; set; }
    public int ViewCount { get; set; }
}
