/*
 * Positional record for one courier assignment: a delivery order snapshot, an optional canonical
 * order ID, delivery contact context, customer name and phone, and an optional bound contact
 * snapshot with the version it was bound at.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCourierAssignmentV1(
    PosDeliveryOrderSnapshot Assignment,
    int? CanonicalOrderId,
    HybridEdgePosOrderDeliveryContextV1 Contact,
    DateTimeOffset? CreatedAtUtc,
    string CustomerName,
    string CustomerPhone,
    HybridEdgePosOrderCustomerContactSnapshotV1? BoundContact = null,
    long BoundAtVersion = 0)
{
}
