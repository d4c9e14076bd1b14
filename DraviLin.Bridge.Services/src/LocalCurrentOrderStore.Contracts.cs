/*
 * Holds stable sync ids of closed orders, a count of unverified ones and a truncation flag.
 */
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services
{
    internal sealed record LocalCurrentClosedOrderKeys(IReadOnlyList<string> OrderStableSyncIds, int UnverifiedCount, bool IsTruncated);
}
