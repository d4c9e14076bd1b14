/*
 * Bundles an optional business ID, node ID, revision and cache-read flag into one value-equal
 * record.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.SignalR.Client;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record LocalNodeRealtimeConfigurationBinding(
    int? BusinessId,
    string NodeId,
    long Revision,
    bool EdgeCacheReadsEnabled);
