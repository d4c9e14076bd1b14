/*
 * Carries the layout, paper width, font size and order identifiers needed to render a print as one
 * immutable record.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record PrintRenderFactsV1(
    string Layout,
    int PaperWidthMm,
    int FontSize,
    string Title,
    string OrderNumber,
    string OrderSyncId);
