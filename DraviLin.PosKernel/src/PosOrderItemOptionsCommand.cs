using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Post-checkout Private Server-owned retroactive receipt-label correction command.</summary>
public sealed record PosOrderItemOptionsCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderItemOptionsLineCommand> Items);
