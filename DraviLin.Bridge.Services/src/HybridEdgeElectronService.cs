/*
 * Records that report phase timing health. Each named series carries a count, p50, p95 and maximum
 * latency, and bucket counts over a last-minute and a last-15-minute window. Each gauge carries a
 * count, average and maximum over the same two windows.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The window length and bucket upper bounds appear once here rather than per series, and
/// DroppedSeries counts series that are not listed.
/// </summary>
public sealed record HybridEdgePhaseTimingHealth(
    int WindowSeconds,
    IReadOnlyList<double> BucketUpperBoundsMs,
    IReadOnlyList<HybridEdgePhaseTimingSeriesHealth> Series,
    IReadOnlyList<HybridEdgePhaseTimingGaugeHealth> Gauges,
    long DroppedSeries);

public sealed record HybridEdgePhaseTimingSeriesHealth(
    string Name,
    HybridEdgePhaseTimingWindowHealth LastMinute,
    HybridEdgePhaseTimingWindowHealth Last15Minutes);

public sealed record HybridEdgePhaseTimingWindowHealth(
    long Count,
    double P50Ms,
    double P95Ms,
    double MaxMs,
    IReadOnlyList<long> Buckets);

public sealed record HybridEdgePhaseTimingGaugeHealth(
    string Name,
    HybridEdgePhaseTimingGaugeWindowHealth LastMinute,
    HybridEdgePhaseTimingGaugeWindowHealth Last15Minutes);

public sealed record HybridEdgePhaseTimingGaugeWindowHealth(
    long Count,
    double Average,
    long Max);
