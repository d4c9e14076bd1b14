/*
 * Defines the data passed through the local manual print service: a day report request built from
 * titled sections of label/value rows, one entry of print history, and an exception for a kitchen
 * copy that was not printed because it was not confirmed. The exception's message is the fixed
 * Code, and the text meant for staff is carried separately in Reason.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
}

internal sealed record LocalDayReportPrintRequest(
    string BusinessDate,
    string Title,
    IReadOnlyList<string> Subtitle,
    IReadOnlyList<LocalDayReportPrintSection> Sections,
    IReadOnlyList<string> Footer);

internal sealed record LocalDayReportPrintSection(
    string Title,
    bool Financial,
    IReadOnlyList<LocalDayReportPrintRow> Rows,
    IReadOnlyList<string> Notes);

/// <summary>
/// Strong defaults to false, so a row built from only a label and a value is not marked strong.
/// </summary>
internal sealed record LocalDayReportPrintRow(string Label, string Value, bool Strong = false);

/// <summary>
/// SpoolJobId may be null.
/// </summary>
internal sealed record LocalPrintHistoryItem(
    long JobId,
    string OperationId,
    string OrderSyncId,
    string Kind,
    string PrinterName,
    string State,
    int? SpoolJobId,
    DateTimeOffset CreatedAtUtc,
    string QueueSource,
    string LastErrorCode);

/// <summary>
/// Message is always Code, whatever reason is passed in.
/// </summary>
internal sealed class LocalManualPrintKitchenCopyNotConfirmedException(string reason) : InvalidOperationException(Code)
{
    internal string Reason { get; } = reason;

    internal const string Code = "manual_print_kitchen_copy_not_confirmed";

    internal const string StaffMessage =
        "Bu siparişin mutfak fişi zaten yazdırıldı, kopya basılmadı. Sayfayı yenileyin; kopya gerekiyorsa siparişin üç noktalı \"Diğer işlemler\" menüsündeki \"Mutfak fişini tekrar bas\"" +
        " ile onaylayarak basın.";

    internal const string NewLinesStaffMessage =
        "Bu siparişte mutfağa gitmemiş ürünler var ama fiş onaysız basılmadı. Sayfayı yenileyin ve siparişin üç noktalı \"Diğer işlemler\" menüsündeki \"Mutfak fişini tekrar bas\"" +
        " ile onaylayarak basın.";

    /// <summary>
    /// A Reprint title selects NewLinesStaffMessage, and every other KitchenPaperTitle value
    /// selects StaffMessage.
    /// </summary>
    internal static string ReasonFor(KitchenPaperTitle title) =>
        title == KitchenPaperTitle.Reprint
            ? NewLinesStaffMessage
            : StaffMessage;
}
