/*
 * Immutable records describing a kitchen order's print history: ticket rows, manually printed
 * copies with their per-printer states and paper lines, and one aggregate that bundles them.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
internal sealed partial record KitchenJournalOp
{
}
internal sealed record KitchenTicketRow(
    long LocalJobId,
    string State,
    string LastErrorCode,
    string SourceOperationId,
    string CommandType,
    string PayloadJson,
    string? PrinterName = null);
internal sealed record ManualKitchenPaperLine(string LineId, string LooseKey, decimal Quantity);
/// <summary>
/// PrinterStates and Papers default to null rather than empty, so a copy without them stays
/// distinguishable from one with empty maps.
/// </summary>
internal sealed record ManualKitchenCopy(
    DateTimeOffset? CreatedAtUtc,
    IReadOnlyList<string> JobStates,
    IReadOnlyDictionary<string, string>? PrinterStates = null,
    IReadOnlyDictionary<string, IReadOnlyList<ManualKitchenPaperLine>>? Papers = null);

/// <summary>
/// Known defaults to true, and NotPrintedOperations may be null.
/// </summary>
internal sealed record KitchenOrderHistory(
    IReadOnlyList<KitchenJournalOp> Ops,
    IReadOnlyList<KitchenTicketRow> Rows,
    IReadOnlySet<string> RetiredPrintOperations,
    IReadOnlyList<ManualKitchenCopy> Copies,
    bool Known = true,
    IReadOnlySet<string>? NotPrintedOperations = null)
{
    /// <summary>
    /// A single shared instance with empty collections and Known false, so an absent history
    /// differs from a known empty one only through Known.
    /// </summary>
    internal static readonly KitchenOrderHistory Unknown = new(
        Array.Empty<KitchenJournalOp>(),
        Array.Empty<KitchenTicketRow>(),
        new HashSet<string>(StringComparer.Ordinal),
        Array.Empty<ManualKitchenCopy>(),
        Known: false,
        NotPrintedOperations: null);
}
internal sealed partial record KitchenLineVerdict(
    KitchenLineHistory History,
    long? NeverSubmittedJobId,
    decimal? NewQuantity = null);
}
