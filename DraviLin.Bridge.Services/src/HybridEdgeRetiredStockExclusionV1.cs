/*
 * Sorts retired stock markers into operation ids that a read leaves out and ids that stay present
 * though retired. A factory fixes the walk's source time once; Split then checks each marker
 * against it and replaces both sets.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;
using ContractModels = DraviLin.Shared.Models;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeRetiredStockExclusionV1
{
    private HybridEdgeRetiredStockExclusionV1(DateTimeOffset? walkSourceAtUtc)
    {
        WalkSourceAtUtc = walkSourceAtUtc;
    }

    internal static HybridEdgeRetiredStockExclusionV1 ForStockWalk(DateTimeOffset walkSourceAtUtc) =>
        new(walkSourceAtUtc);

    /// <summary>
    /// With no source time, Split puts every marker's id in the excluded set.
    /// </summary>
    internal static HybridEdgeRetiredStockExclusionV1 ForNonStockRead() => new(null);

    internal DateTimeOffset? WalkSourceAtUtc { get; }
    internal IReadOnlySet<string> ExcludedOperationIds { get; set; } =
        new HashSet<string>(StringComparer.Ordinal);
    internal IReadOnlySet<string> PresentButRetiredOperationIds { get; set; } =
        new HashSet<string>(StringComparer.Ordinal);

    internal long DroppedMaximumLocalSequence { get; set; }

    internal void Split(IReadOnlyList<HybridEdgeRetiredStockMarkerLinesV1> markers)
    {
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        var presentButRetired = new HashSet<string>(StringComparer.Ordinal);
        foreach (var marker in markers)
        {
            // && binds before ||, so a stock walk excludes a marker only when its capture time
            // plus the margin is at or before the walk time; with margin M, a capture at T is
            // excluded for a walk at T+M or later, and a marker with no capture time stays present
            // but retired.
            if (WalkSourceAtUtc is not { } at
                || marker.SourceCapturedAtUtc is { } captured && captured + HybridEdgeRetiredStockLinesV1.SourceTimeMargin <= at)
            {
                excluded.Add(marker.OperationId);
                continue;
            }
            presentButRetired.Add(marker.OperationId);
        }
        // Both sets are replaced, not merged, so a second Split discards the first result; an id
        // carried by two markers can land in both sets.
        ExcludedOperationIds = excluded;
        PresentButRetiredOperationIds = presentButRetired;
    }
}
