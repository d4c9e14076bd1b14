/*
 * Plain holder for three metric values with public setters and no validation, so any range checks
 * fall to whoever fills or reads it.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Collections.Immutable;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using NuGet.Versioning;
using Polly;
using Serilog;
using DraviLin.Shared;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

public class SystemMetrics
{
    /// <summary>
    /// CpuUsage is a decimal and MemoryUsagePercent is a double, so arithmetic mixing them needs an
    /// explicit conversion.
    /// </summary>
    public decimal CpuUsage { get; set; }
    public int AvailableMemoryMb { get; set; }
    public double MemoryUsagePercent { get; set; }
}
