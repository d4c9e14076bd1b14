/*
 * Plain data shapes: an operation record, an exclusion holder whose ID set and membership list are
 * filled after construction, a membership record carrying previous and resulting aggregate
 * versions, and a record summarising a retirement run.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeSettledOperationV1(
    string OperationId, string ResponseSha256, DateTimeOffset AckedAtUtc, string CommandType);

internal sealed class HybridEdgeSettledExclusionV1
{
    internal string SettledJson { get; }
    internal bool InventoryOnly { get; }
    internal string CommandCreatedBeforeUtc { get; }
    /// <summary>
    /// Only settledJson is checked for null; a null commandCreatedBeforeUtc is stored as-is, so
    /// CommandCreatedBeforeUtc may read null.
    /// </summary>
    internal HybridEdgeSettledExclusionV1(string settledJson, bool inventoryOnly, string? commandCreatedBeforeUtc) { SettledJson = settledJson ?? throw new ArgumentNullException(nameof(settledJson)); InventoryOnly = inventoryOnly; CommandCreatedBeforeUtc = commandCreatedBeforeUtc!; }

    /// <summary>
    /// Until replaced, the set is empty and compares IDs ordinally, so matching is case-sensitive.
    /// </summary>
    internal IReadOnlySet<string> ExcludedOperationIds { get; set; }
        = new HashSet<string>(StringComparer.Ordinal);

    internal List<HybridEdgeSettledMembershipV1> Membership { get; } = new();

    internal long DroppedMaximumLocalSequence { get; set; }
}

internal sealed record HybridEdgeSettledMembershipV1(
    int BusinessId,
    string NodeId,
    string OperationId,
    string AggregateType,
    string AggregateId,
    string CommandType,
    string PayloadKind,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion);

internal sealed record HybridEdgeStockRetirementRunV1(
    int Retired, int Forgotten, IReadOnlyDictionary<string, int> Blocked, int Candidates,
    int Turns, double MaxTurnMs, double? OldestCanonicalPendingAgeHours,
    int ItemMapParsed, string SkipReason, IReadOnlyList<string> RetiredOperationIds);
