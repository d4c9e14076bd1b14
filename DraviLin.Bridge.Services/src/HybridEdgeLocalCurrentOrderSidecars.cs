/*
 * Immutable records carried alongside a locally held current order: receipt inclusions with
 * revision and provenance, customer display data, and create facts whose revision steps can be
 * checked for an unbroken chain.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCurrentOrderReceiptSidecarV1(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    long Revision,
    string LastAcceptedOperationId,
    string LastAcceptedResultSha256,
    HybridEdgeRetainedLocalOrderProvenanceV1 Provenance,
    ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion> Receipts);

internal sealed record HybridEdgeCurrentOrderDisplaySidecarV1(
    HybridEdgeLocalOperationalOrderCustomerFinancialV1 Customer,
    HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? CanonicalMetadata);

internal sealed record HybridEdgeLocalOrderCreateFactsV1(
    string Notes,
    HybridEdgePosOrderDeliveryContextV1 Delivery)
{
    public IReadOnlyList<(long From, long To)> Steps { get; init; } = [];
    public bool CreateFound { get; init; }
    public HybridEdgePosOrderCustomerContactSnapshotV1 BoundContact { get; init; }
    public long BoundAtVersion { get; init; }
    public string BoundCustomerName { get; init; }
    public bool Unreadable { get; init; }

    internal bool Covers(long from, long head)
    {
        var at = from;
        while (at < head)
        {
            // Takes the furthest To among steps starting at the current revision, or -1 if none,
            // which then fails. For example, steps (1,3),(3,5) from 1 reach 5, so head 5 is
            // covered, but head 4 is overshot and fails the final equality.
            var next = Steps.Where(step => step.From == at).Select(step => step.To).DefaultIfEmpty(-1).Max();
            if (next <= at) return false;
            at = next;
        }
        return at == head;
    }

    /// <summary>
    /// Replaces the generated record text, so notes, contact and customer name stay out of the
    /// string form.
    /// </summary>
    public override string ToString() => "HybridEdgeLocalOrderCreateFactsV1 { [PROTECTED] }";
}
