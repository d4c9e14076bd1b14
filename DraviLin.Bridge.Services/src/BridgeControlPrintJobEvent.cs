/*
 * Carries one print job's state change, printer name and optional message.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlPrintJobEvent(
    string JobId,
    string State,
    string PrinterName,
    string? Message);
