/*
 * Adds shared-secret access to an MCP server builder. It binds McpClientSecretOptions from the
 * "Dalnonix:Cms:Mcp" configuration section and registers McpClientSecretHandler under the
 * "mcp-client-secret" scheme. It wraps the synchronized applications repository in
 * McpApplicationsRepository and defines the "McpClientSecret" policy, which endpoints opt into
 * through RequireClientSecretAuthorization.
 */
using EPiServer.DependencyInjection;
using EPiServer.Security.Internal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Opal.Tools.Authentication;
using Dalnonix.Cms.Opal.Tools.Authentication.ClientSecret;

namespace Dalnonix.Cms.Opal.Tools;

public static class ClientSecretMcpExtensions
{
    public static IMcpServerBuilder WithClientSecretAuthentication(
        this IMcpServerBuilder builder)
    {
        var services = builder.Services;
        services.AddOptions<McpClientSecretOptions>()
            .BindConfiguration("Dalnonix:Cms:Mcp");

        services.AddAuthentication()
            .AddScheme<AuthenticationSchemeOptions, McpClientSecretHandler>(
                McpDefaults.McpClientSecretScheme, _ => { });

        services.TryIntercept<ISynchronizedApplicationsRepository>((sp, inner) =>
            new McpApplicationsRepository(inner,
                sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<McpClientSecretOptions>>()));

        services.AddAuthorizationBuilder()
            .AddPolicy(McpDefaults.McpClientSecretPolicy, policy =>
            {
                // Tying the policy to this scheme makes endpoints that use it authenticate with
                // the client-secret handler instead of the default scheme.
                policy.AuthenticationSchemes.Add(McpDefaults.McpClientSecretScheme);
                policy.RequireAuthenticatedUser();
            });
        return builder;
    }
}
