/*
 * Holds an immutable head entry that pairs a local sequence number with an overlay, plus an
 * acknowledgement flag that defaults to false.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// As a positional record, it compares equal by all three members, and a with-expression copies it
/// with only the named member changed.
/// </summary>
internal sealed record HybridEdgePosInventoryOrderLifecycleHeadV2(
    long LocalSequence,
    HybridEdgePosInventoryOrderLifecycleOverlayV2 Overlay,
    bool IsCloudAcknowledged = false)
{
}
