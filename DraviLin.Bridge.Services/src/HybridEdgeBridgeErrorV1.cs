/*
 * Immutable error value pairing a reason code with the UTC time it occurred.
 */
using System;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBridgeErrorV1(
    string ReasonCode,
    DateTimeOffset AtUtc);
