/*
 * Describes a support export, requests a byte range of it, and returns that range base64-encoded.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlSupportExport(
    string ExportId,
    string FileName,
    long TotalBytes);

internal sealed record BridgeControlSupportExportReadRequest(
    string ExportId,
    long Offset,
    int MaximumBytes);

internal sealed record BridgeControlSupportExportChunk(
    long Offset,
    string ContentBase64,
    bool IsLast);
