/*
 * Holds the data types for tenant access control and tenant address-book sync: roles, actions,
 * memberships, a policy and an allow/deny decision, plus snapshot, sync request and result, and
 * merge result records. A sync request carries the base revision and ETag it was built on, and a
 * sync result pairs an Applied or RevisionConflict status with a snapshot.
 */
namespace RemoteControlVPN.Core;

/// <summary>
/// Members take their numbers from declaration order, so inserting or reordering one renumbers
/// every later member.
/// </summary>
public enum TenantRole
{
    Owner,
    Administrator,
    Technician,
    Auditor
}

public enum TenantAction
{
    ReadDevices,
    ManageDevices,
    StartAttendedSession,
    StartUnattendedSession,
    ReadAudit,
    ManageMembers,
    ManagePolicy,
    RotateSecrets,
    TransferOwnership,
    DeleteTenant
}

public enum TenantDirectorySyncStatus
{
    Applied,
    RevisionConflict
}

/// <summary>
/// A membership is active unless IsSuspended is set.
/// </summary>
public sealed record TenantMembership(Guid TenantId, Guid AccountId, TenantRole Role, bool IsSuspended = false);

/// <summary>
/// The defaults are the safe ones: technicians may not start unattended sessions and privileged
/// actions need MFA.
/// </summary>
public sealed record TenantAccessPolicy
{
    public bool AllowTechnicianUnattended { get; init; }
    public bool RequireMfaForPrivilegedActions { get; init; } = true;
}

public sealed record TenantAuthorizationDecision(bool IsAllowed, string? Reason)
{
    public static TenantAuthorizationDecision Permit() => new(true, null);
    /// <summary>
    /// A denial always carries a reason, while Permit leaves Reason null.
    /// </summary>
    public static TenantAuthorizationDecision Deny(string reason) => new(false, reason);
}

public sealed record TenantDirectorySnapshot
{
    public Guid TenantId { get; init; }
    public long Revision { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public AddressBookDocument Directory { get; init; } = new();
    public string ETag { get; init; } = string.Empty;

    /// <summary>
    /// Throws InvalidDataException for an empty tenant id or a negative revision (zero passes), and
    /// only then hands the directory to AddressBookRules.Validate.
    /// </summary>
    public void Validate()
    {
        if (TenantId == Guid.Empty) throw new InvalidDataException("Tenant rubrica non valido.");
        if (Revision < 0) throw new InvalidDataException("Revisione rubrica non valida.");
        AddressBookRules.Validate(Directory);
    }
}

public sealed record TenantDirectorySyncRequest(
    Guid TenantId,
    Guid MutationId,
    long BaseRevision,
    string BaseETag,
    AddressBookDocument Directory);

public sealed record TenantDirectorySyncResult(TenantDirectorySyncStatus Status, TenantDirectorySnapshot Snapshot);

/// <summary>
/// Document is nullable, so a merge can return conflicts with no merged document.
/// </summary>
public sealed record TenantDirectoryMergeResult(
    AddressBookDocument? Document,
    IReadOnlyList<TenantDirectoryConflict> Conflicts);

public sealed record TenantDirectoryConflict(Guid Id, string Kind, string Reason);
