/*
 * Positional record holding one business's bootstrap snapshot; CustomerManagementEnabled defaults
 * to true when a caller omits it.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosBootstrapKernelSnapshot(
    string SnapshotHash,
    int BusinessId,
    string UserScopeSha256,
    int RoleVersion,
    bool IsBusinessOwner,
    ImmutableArray<string> GrantedPermissions,
    PosKernelBusinessPolicy Policy,
    bool CustomerManagementEnabled = true);
