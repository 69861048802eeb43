/*
 * Switches the principal for the current scope and decides admin status from a direct role or,
 * failing that, a virtual role of the same name.
 */
using System.Security.Claims;
using EPiServer.ServiceLocation;
using EPiServer.Security;
using Dalnonix.Cms.Opal.Core.Services;

namespace Dalnonix.Cms.Opal.Core.Internal;

[ServiceConfiguration(typeof(IUserImpersonationService), Lifecycle = ServiceInstanceScope.Scoped)]
internal class DefaultUserImpersonationService
    (
        IPrincipalAccessor principalAccessor,
        IVirtualRoleRepository virtualRoleRepository
    )
    : IUserImpersonationService
{
    public void Impersonate(ClaimsPrincipal principal)
    {
        // Code in this scope that reads the principal accessor from now on sees the given
        // principal.
        principalAccessor.Principal = principal;
    }

    public bool IsAdmin(ClaimsPrincipal principal)
    {
        if (principal.IsInRole("CmsAdmins"))
        {
            return true;
        }

        // This is false when no CmsAdmins virtual role is registered; otherwise the provider
        // decides with no context.
        return virtualRoleRepository.TryGetRole("CmsAdmins", out VirtualRoleProviderBase? role) && role.IsInVirtualRole
            (principal, context: null);
    }
}
