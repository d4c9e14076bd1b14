/*
 * Immutable records pairing a basket with its readiness status and the issues found for it.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.Fiscal;

public sealed record PosFiscalBasketIssueV1(
    string Code,
    PosFiscalBasketIssueSeverityV1 Severity,
    string Message,
    int? TaxRateBasisPoints,
    ImmutableArray<string> LineIds);

public sealed record PosFiscalBasketResultV1(
    PosFiscalBasketStatusV1 Status,
    ImmutableArray<PosFiscalBasketIssueV1> Issues,
    PosFiscalBasketV1 Basket)
{
    /// <summary>
    /// Only the Ready status allows issuing, whatever the Issues list contains.
    /// </summary>
    public bool CanIssue => Status == PosFiscalBasketStatusV1.Ready;
}
