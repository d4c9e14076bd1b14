/*
 * Holds the value types that the offline read projection uses to record stock-lifecycle coverage
 * and table claims. A coverage value pairs a source head with a local resulting version and
 * compares, hashes and prints by both of them. The records bind an overlay entry to its decoded
 * payload or terminal acknowledgement. The seat holder keeps case-insensitive lookups of tables,
 * order seats and order versions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using NuGet.Versioning;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    private readonly partial struct StockLifecyclePrefixCoverage
        : IEquatable<StockLifecyclePrefixCoverage>
    {
        private readonly StockLifecycleSourceHead _sourceHead;
        private readonly long _localResultingVersion;

        /// <summary>
        /// The constructor sets the init-only properties, which C# allows inside a constructor.
        /// </summary>
        public StockLifecyclePrefixCoverage(
            StockLifecycleSourceHead SourceHead,
            long LocalResultingVersion)
        {
            this.SourceHead = SourceHead;
            this.LocalResultingVersion = LocalResultingVersion;
        }

        public StockLifecycleSourceHead SourceHead
        {
            get => _sourceHead;
            init => _sourceHead = value;
        }

        public long LocalResultingVersion
        {
            get => _localResultingVersion;
            init => _localResultingVersion = value;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("StockLifecyclePrefixCoverage");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so the space is always added, giving text such as
            // "StockLifecyclePrefixCoverage { SourceHead = H, LocalResultingVersion = 5 }".
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("SourceHead = ");
            builder.Append(SourceHead);
            builder.Append(", LocalResultingVersion = ");
            builder.Append(LocalResultingVersion);
            return true;
        }

        public static bool operator !=(
            StockLifecyclePrefixCoverage left,
            StockLifecyclePrefixCoverage right)
        {
            return !(left == right);
        }

        public static bool operator ==(
            StockLifecyclePrefixCoverage left,
            StockLifecyclePrefixCoverage right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Multiplies the head's hash by a constant and adds the version's hash, so equal pairs
            // give equal hashes as Equals requires; with a head hash of 0 and a version of 5 the
            // result is 5.
            return EqualityComparer<StockLifecycleSourceHead>.Default.GetHashCode(SourceHead) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(LocalResultingVersion);
        }

        public override bool Equals(object obj)
        {
            // A null or any other type gives false.
            return obj is StockLifecyclePrefixCoverage other && Equals(other);
        }

        public bool Equals(StockLifecyclePrefixCoverage other)
        {
            // Head equality is whatever the default comparer of StockLifecycleSourceHead defines.
            return EqualityComparer<StockLifecycleSourceHead>.Default.Equals(SourceHead, other.SourceHead)
                && EqualityComparer<long>.Default.Equals(LocalResultingVersion, other.LocalResultingVersion);
        }

        /// <summary>
        /// Lets callers unpack a value as var (head, version) = coverage.
        /// </summary>
        public void Deconstruct(out StockLifecycleSourceHead SourceHead, out long LocalResultingVersion)
        {
            SourceHead = this.SourceHead;
            LocalResultingVersion = this.LocalResultingVersion;
        }
    }

    private sealed record LifecycleEvidenceCandidate(
        HybridEdgeAggregateOverlayEntryV2 Entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 Overlay,
        HybridEdgeVerifiedCommandDispatchResponseV2 TerminalAck);

private sealed record TableMoveOrigin(string TableStableSyncId, string Name)
    {
        /// <summary>
        /// This flag is not a positional parameter, so it is false unless set in an initializer,
        /// and it still counts in record equality.
        /// </summary>
        internal bool FromRecord { get; init; }
    }

    private sealed record SignedBoardTable(
        string SyncId,
        string Name,
        string Occupant,
        string MovedFromName);

    private sealed class SignedBoardSeats
    {
        /// <summary>
        /// Keys match ordinal ignore-case, so "T1" and "t1" share an entry; indexer writes replace
        /// it, and Add on an existing key throws.
        /// </summary>
        internal Dictionary<string, SignedBoardTable> Tables { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, string> OrderSeats { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, long> OrderVersions { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs an overlay entry with its table-move payload, and MergeClaim below does the same for a
    /// merge payload.
    /// </summary>
    private sealed record MoveClaim(
        HybridEdgeAggregateOverlayEntryV2 Entry,
        HybridEdgePosOrderTableMoveOverlayPayloadV2 Payload);

    private sealed record MergeClaim(
        HybridEdgeAggregateOverlayEntryV2 Entry,
        HybridEdgePosOrderTableMergeOverlayPayloadV2 Payload);
}
