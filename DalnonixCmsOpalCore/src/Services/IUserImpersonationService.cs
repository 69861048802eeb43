using System.Security.Claims;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Service interface for user impersonation within Opal
/// </summary>
public interface IUserImpersonationService
{
    /// <summary>
    /// Replaces the current user's principal with the provided principal
    /// </summary>
    void Impersonate(ClaimsPrincipal principal);
    
    /// <summary>
    /// Returns whether the given principal is in the "CmsAdmins" role or the CmsAdmins virtual role
    /// </summary>
    bool IsAdmin(ClaimsPrincipal principal);
}
