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
