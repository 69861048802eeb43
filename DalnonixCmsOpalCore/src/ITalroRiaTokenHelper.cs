/*
 * Declares how Opal authorization data becomes a principal, or into the reason it was refused.
 */
using System.Security.Claims;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Core;

public interface ITalroRiaTokenHelper
{
    Task<(ClaimsPrincipal? Principal, string? Error)> Authorize(OpalAuthorizationData? authorizationData);
}
