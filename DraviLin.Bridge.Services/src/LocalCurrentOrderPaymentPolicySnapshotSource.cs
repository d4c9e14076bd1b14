/*
 * An immutable record of where a payment policy snapshot came from: business, node, generation id,
 * a payload digest string and the issue time. As a record, two instances are equal when all five
 * values match.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderPaymentPolicySnapshotSource
{
    public LocalCurrentOrderPaymentPolicySnapshotSource(
        int BusinessId,
        string NodeId,
        string SourceGenerationId,
        string SourcePayloadSha256,
        DateTimeOffset SourceIssuedAtUtc)
    {
        this.BusinessId = BusinessId;
        this.NodeId = NodeId;
        this.SourceGenerationId = SourceGenerationId;
        this.SourcePayloadSha256 = SourcePayloadSha256;
        this.SourceIssuedAtUtc = SourceIssuedAtUtc;
    }

    public int BusinessId { get; init; }

    public string NodeId { get; init; }

    public string SourceGenerationId { get; init; }

    public string SourcePayloadSha256 { get; init; }

    public DateTimeOffset SourceIssuedAtUtc { get; init; }
}
