/*
 * Lets an endpoint require the McpClientSecret policy defined in WithClientSecretAuthentication,
 * and returns the same builder for chaining.
 */
using Microsoft.AspNetCore.Builder;

namespace Dalnonix.Cms.Opal.Tools;

public static class McpEndpointExtensions
{
    public static TBuilder RequireClientSecretAuthorization<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.RequireAuthorization("McpClientSecret");
        return builder;
    }
}
