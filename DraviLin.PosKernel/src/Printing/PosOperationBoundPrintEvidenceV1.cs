/*
 * Immutable record of print evidence, tying a business, node, devices, user scope, role, command,
 * engine, permission lease and fencing epoch to a source operation, a printer-settings hash and
 * its materializations.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.Printing;

public sealed record PosOperationBoundPrintEvidenceV1(
    int SchemaVersion,
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string CommandType,
    string EngineVersion,
    string PermissionLeaseId,
    long FencingEpoch,
    string Capability,
    string SourceOperationId,
    string PrinterSettingsSnapshotSha256,
    ImmutableArray<PosOperationBoundPrintMaterializationV1> Materializations);
