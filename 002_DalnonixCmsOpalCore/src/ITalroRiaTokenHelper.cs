/*
 * Declares how Opal authorization data becomes a principal and an access token.
 */
using System.Security.Claims;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Core;

public interface ITalroRiaTokenHelper
{
    Task<(ClaimsPrincipal principal, string accessToken)> Authorize(OpalAuthorizationData authorizationData);
}
