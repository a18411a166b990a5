/*
 * Decides whether a tenant member may perform an action on a resource's tenant, returning either a
 * permit or a deny with a reason code. Checks run in a fixed order: membership validity, tenant
 * match, suspension, the role's allowed-action set, then policy rules. The first failing check
 * supplies the reason, so reordering them changes which code callers see.
 */
namespace RemoteControlVPN.Core;

public static class TenantAuthorization
{
    /// <summary>
    /// Built from every enum value, so any action added to TenantAction is granted to owners with
    /// no edit here.
    /// </summary>
    private static readonly IReadOnlySet<TenantAction> OwnerActions = Enum.GetValues<TenantAction>().ToHashSet();
    private static readonly IReadOnlySet<TenantAction> AdministratorActions = new HashSet<TenantAction>
    {
        TenantAction.ReadDevices, TenantAction.ManageDevices, TenantAction.StartAttendedSession,
        TenantAction.StartUnattendedSession, TenantAction.ReadAudit, TenantAction.ManageMembers,
        TenantAction.ManagePolicy, TenantAction.RotateSecrets
    };
    private static readonly IReadOnlySet<TenantAction> TechnicianActions = new HashSet<TenantAction>
    {
        TenantAction.ReadDevices, TenantAction.StartAttendedSession, TenantAction.StartUnattendedSession
    };
    private static readonly IReadOnlySet<TenantAction> AuditorActions = new HashSet<TenantAction>
    {
        TenantAction.ReadDevices, TenantAction.ReadAudit
    };
    /// <summary>
    /// Not a role: marks actions that need MFA when policy requires it, whichever role granted
    /// them.
    /// </summary>
    private static readonly IReadOnlySet<TenantAction> PrivilegedActions = new HashSet<TenantAction>
    {
        TenantAction.StartUnattendedSession, TenantAction.ManageMembers, TenantAction.ManagePolicy,
        TenantAction.RotateSecrets, TenantAction.TransferOwnership, TenantAction.DeleteTenant
    };

    public static TenantAuthorizationDecision Evaluate(
        TenantMembership membership,
        Guid resourceTenantId,
        TenantAction action,
        TenantAccessPolicy? policy = null,
        bool mfaSatisfied = false)
    {
        if (membership is null || membership.TenantId == Guid.Empty || membership.AccountId == Guid.Empty)
            return TenantAuthorizationDecision.Deny("invalid_membership");
        if (resourceTenantId == Guid.Empty || membership.TenantId != resourceTenantId)
            return TenantAuthorizationDecision.Deny("tenant_mismatch");
        if (membership.IsSuspended) return TenantAuthorizationDecision.Deny("membership_suspended");

        // Any role not listed falls to false, which yields role_denied.
        var roleAllows = membership.Role switch
        {
            TenantRole.Owner => OwnerActions.Contains(action),
            TenantRole.Administrator => AdministratorActions.Contains(action),
            TenantRole.Technician => TechnicianActions.Contains(action),
            TenantRole.Auditor => AuditorActions.Contains(action),
            _ => false
        };
        if (!roleAllows) return TenantAuthorizationDecision.Deny("role_denied");

        // A null policy means a default-constructed TenantAccessPolicy, so its default property
        // values decide the two rules below.
        var effectivePolicy = policy ?? new TenantAccessPolicy();
        // Example: a Technician passes the role check for StartUnattendedSession but is still
        // denied here when AllowTechnicianUnattended is false.
        if (membership.Role == TenantRole.Technician && action == TenantAction.StartUnattendedSession && !effectivePolicy.AllowTechnicianUnattended)
            return TenantAuthorizationDecision.Deny("policy_denied");
        // Example: an Administrator rotating secrets under an MFA-requiring policy, with
        // mfaSatisfied left at its default false, gets mfa_required.
        if (effectivePolicy.RequireMfaForPrivilegedActions && PrivilegedActions.Contains(action) && !mfaSatisfied)
            return TenantAuthorizationDecision.Deny("mfa_required");

        return TenantAuthorizationDecision.Permit();
    }
}
