/*
 * Immutable record of an order's tax amount, final amount and tax groups.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosOrderTaxBreakdown(decimal TaxAmount, decimal FinalAmount, ImmutableArray<PosOrderTaxGroup> Groups);
