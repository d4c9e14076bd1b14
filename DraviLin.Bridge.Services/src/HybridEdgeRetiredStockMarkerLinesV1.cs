/*
 * Carries one retired stock marker: its operation id, command type, source generation, optional
 * capture time and lines as JSON text.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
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
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ContractConstants = DraviLin.Shared.Constants;
using ContractModels = DraviLin.Shared.Models;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Split in HybridEdgeRetiredStockExclusionV1 reads only OperationId and SourceCapturedAtUtc; a
/// null capture time keeps the operation present but retired during a stock walk instead of
/// excluded.
/// </summary>
internal sealed record HybridEdgeRetiredStockMarkerLinesV1(
    string OperationId,
    string CommandType,
    string SourceGenerationId,
    DateTimeOffset? SourceCapturedAtUtc,
    string LinesJson);
