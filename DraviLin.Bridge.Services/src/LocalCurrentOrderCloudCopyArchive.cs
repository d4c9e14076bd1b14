/*
 * Records the state of an order's local cloud copy and a history entry's verdict, and checks
 * whether a valid cloud copy reaches a revision.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderCloudCopyFactV1(
    bool Exists,
    bool Invalidated,
    long LogicalRevision,
    bool CloudSourced,
    bool Terminal)
{
    /// <summary>
    /// LogicalRevision 5 satisfies version 5 but not 6.
    /// </summary>
    internal bool HoldsCloudCopyAtLeast(long version)
    {
        return Exists && !Invalidated && CloudSourced && LogicalRevision >= version;
    }

    /// <summary>
    /// Exists is false here, so HoldsCloudCopyAtLeast is false for every version.
    /// </summary>
    internal static readonly LocalCurrentOrderCloudCopyFactV1 Missing = new(false, false, 0, false, false);
}

internal sealed record LocalCurrentOrderHistoryFactV1(
    LocalCurrentOrderKey Key,
    long EntryRevision,
    long RowRevisionBefore,
    LocalCurrentOrderHistoryVerdictV1 Verdict);
