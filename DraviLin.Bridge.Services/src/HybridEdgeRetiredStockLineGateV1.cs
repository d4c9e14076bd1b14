/*
 * Decides whether retired stock lines are handled, from configuration supplied by a delegate that
 * IsActive calls again on every get, so the answer follows the latest configuration.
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
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using Polly;
using Velopack;
using Velopack.Sources;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ContractConstants = DraviLin.Shared.Constants;
using ContractModels = DraviLin.Shared.Models;
using Serilog;
using Serilog.Context;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The seam. Evaluated once per generation attempt, never cached across walks.
/// </summary>
internal sealed class HybridEdgeRetiredStockLineGateV1
{
    private Func<Configuration>? configurationProvider;

    public HybridEdgeRetiredStockLineGateV1(Func<Configuration>? configuration)
    {
        configurationProvider = configuration;
    }

    internal bool IsActive
    {
        get
        {
            // A gate built without a provider is always off.
            if (configurationProvider is null)
            {
                return false;
            }
            // An exception thrown by the provider leaves IsActive unhandled and reaches the
            // caller.
            var configuration = configurationProvider();
            // The pattern fails when HybridEdge is null, and the trust policy is consulted only
            // after the retirement flag is true, so both must hold for the gate to open.
            return configuration.HybridEdge is { SettledStockLineRetirement: true }
                && HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration);
        }
    }
}
