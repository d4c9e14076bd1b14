using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Branches;

/// <summary>
/// The per-branch role set shown to a manager who holds
/// <c>User.ManagePermissions</c> — the Branches tab of the user-edit
/// modal, its manager view.
/// </summary>
/// <remarks>
/// <para>
/// The contract is a READ shape paired with a separate WRITE shape
/// (<see cref="UpdateUserBranchRolesRequest"/>), not a symmetric get/put
/// body.
/// </para>
///
/// <para>
/// • The read lists every branch; each entry either grants a position +
/// permissions (<c>WorksHere</c>) or does not (<c>WorksHere = false</c>,
/// position "", permissions empty). A branch the viewer cannot manage
/// appears as a redacted row — its name, position and permissions all
/// blank.
/// </para>
///
/// <para>
/// • The write carries only the branches to CHANGE — the screen's dirty
/// set.
/// </para>
/// </remarks>
public sealed record UserBranchRolesDto
{
    /// <summary>
    /// Whether the viewer may view branch assignment — the "you don't have
    /// permission to view branch assignment" message renders when this is
    /// false, in place of the branch list.
    /// </summary>
    public bool Available { get; init; }

    /// <summary>
    /// Echoes the "same role everywhere" checkbox state for the open modal,
    /// so a reopened modal can restore it. Present on the read so the
    /// contract is symmetric with the write.
    /// </summary>
    public bool SameRoleEverywhere { get; init; } = true;

    /// <summary>
    /// Whether the account works in every branch of the tenant — NOT the
    /// checkbox.
    /// </summary>
    public bool WorksInEveryBranch { get; init; }

    /// <summary>
    /// One entry per branch — every branch, including those the account
    /// does not work in.
    /// </summary>
    public IReadOnlyList<UserBranchRoleDto> Branches { get; init; } = Array.Empty<UserBranchRoleDto>();
}

/// <summary>One branch row on the read side of
/// <see cref="UserBranchRolesDto"/> — its own assignment state, present for
/// every branch; a row that carries a grant whose branch the viewer cannot
/// manage is the redacted shape (name, position and permissions all empty)
/// rather than an omitted row.</summary>
public sealed record UserBranchRoleDto
{
    /// <summary>The branch id on the account database. Zero on a redacted
    /// row, whose branch the viewer must not be able to identify.</summary>
    public required int BusinessId { get; init; }

    /// <summary>The branch name, for the branch-name column. Empty on a
    /// redacted row.</summary>
    public required string BranchName { get; init; } = string.Empty;

    /// <summary>Whether this is the account's primary branch.</summary>
    public bool IsPrimaryBranch { get; init; }

    /// <summary>Whether this is the branch the user is currently linked
    /// to.</summary>
    public bool IsCurrentBranch { get; init; }

    /// <summary>Whether the account holds a role in this branch. False on
    /// a redacted row too.</summary>
    public bool WorksHere { get; init; }

    /// <summary>The position name; empty when <see cref="WorksHere"/> is
    /// <see langword="false"/>, and empty on a redacted row.</summary>
    public string Position { get; init; } = string.Empty;

    /// <summary>The permission keys granted in this branch — this row's
    /// permission set; empty on a redacted row.</summary>
    public IReadOnlyList<string> GrantedPermissions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether this row's permission set equals the one of the current
    /// branch. A redacted row keeps this <see langword="false"/>.
    /// </summary>
    public bool SameAsCurrentBranch { get; init; }

    /// <summary>Whether the viewer may edit this branch's row.</summary>
    public required bool CanEdit { get; init; }
}

/// <summary>
/// The write shape of all-branches assignment — the Branches tab's SAVE
/// body.
/// </summary>
/// <remarks>
/// <para>
/// It carries ONLY the branches whose row the screen changed, so each
/// branch's own ownership and permission checks stay intact rather than
/// being bypassed by one combined cross-branch write.
/// </para>
///
/// <para>
/// Every field, and each dictionary key, present = change, and a
/// <c>false</c> VALUE is a legitimate change ("Waiter without
/// Personnel.View"); an absent key is never read as a removal.
/// </para>
/// </remarks>
public sealed record UpdateUserBranchRolesRequest
{
    /// <summary>
    /// Client convenience — the checkbox state. Present so a retry can
    /// reconstruct the same call.
    /// </summary>
    public bool SameRoleEverywhere { get; init; } = true;

    /// <summary>The changed branch rows the viewer committed.</summary>
    public required IReadOnlyList<UserBranchRoleChangeDto> Branches { get; init; } = Array.Empty<UserBranchRoleChangeDto>();
}

/// <summary>One dirty branch row on the PATCH side of
/// <see cref="UpdateUserBranchRolesRequest"/>.</summary>
public sealed record UserBranchRoleChangeDto
{
    /// <summary>The branch id on the account database.</summary>
    public required int BusinessId { get; init; }

    /// <summary>Grant the branch or revoke its role outright. <c>false</c>
    /// revokes; an omitted flag reads as <c>true</c>, never as a revoke.</summary>
    public bool WorksHere { get; init; } = true;

    /// <summary>
    /// The position to grant in this branch. Absent / omitted = unchanged.
    /// </summary>
    public string? Position { get; init; }

    /// <summary>
    /// Per-permission verdicts to CHANGE in this branch — present = change,
    /// <c>false</c> = withdraw. Absent keys are untouched.
    /// </summary>
    public Dictionary<string, bool>? Permissions { get; init; }
}

/// <summary>The whole-request summary the save returns — refreshed roles
/// plus what was dropped.</summary>
public sealed record UpdateUserBranchRolesResultDto
{
    /// <summary>The re-read roles after the save landed — the same shape the
    /// load returned — so the panel can refresh its baseline without a
    /// second round trip.</summary>
    public required UserBranchRolesDto Roles { get; init; } = new();

    /// <summary>
    /// What the server did NOT apply, in branch-list order. Empty when
    /// every row applied in full.
    /// </summary>
    public IReadOnlyList<UserBranchRoleDroppedDto> Dropped { get; init; } = Array.Empty<UserBranchRoleDroppedDto>();
}

/// <summary>One changed row the save did NOT apply.</summary>
public sealed record UserBranchRoleDroppedDto
{
    /// <summary>The branch id the drop refers to.</summary>
    public required int BusinessId { get; init; }

    /// <summary>The branch name, for a friendly line without a second
    /// lookup.</summary>
    public required string BranchName { get; init; } = string.Empty;

    /// <summary>The permission keys whose requested verdicts the server
    /// declined to apply.</summary>
    public required IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
}
