/*
 * Lets an endpoint require the McpClientSecret policy defined in WithClientSecretAuthentication,
 * and returns the same builder for chaining.
 */
using Microsoft.AspNetCore.Builder;
using Dalnonix.Cms.Opal.Tools.Authentication;

namespace Dalnonix.Cms.Opal.Tools;

public static class McpEndpointExtensions
{
    public static TBuilder RequireClientSecretAuthorization<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.RequireAuthorization(McpDefaults.McpClientSecretPolicy);
        return builder;
    }
}
