/*
 * Immutable records for printer listings, test-print and pairing requests, action outcomes, and
 * log-tail requests and replies; being records, they compare by value rather than by reference.
 */
using System.Collections.Generic;
using System.IO.Pipes;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlPrinter(string Name, bool IsDefault, string Port, string ConnectionType);

internal sealed record BridgeControlPrinterList(IReadOnlyList<BridgeControlPrinter> Printers);

internal sealed record BridgeControlTestPrintRequest(string PrinterName);

internal sealed record BridgeControlPairRequest(string PairingCode, string ApiUrl);

internal sealed record BridgeControlActionResult(bool Accepted, string Message);

/// <summary>
/// Lines is taken as given, with no range check here, so zero or negative counts pass through
/// unchanged to whatever code reads the request.
/// </summary>
internal sealed record BridgeControlLogTailRequest(int Lines);

internal sealed record BridgeControlLogTail(IReadOnlyList<string> Lines);
