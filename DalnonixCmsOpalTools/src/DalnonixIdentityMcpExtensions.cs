/*
 * Lets the tool server accept bearer tokens from the identity service and turns the user's roles
 * on one configured instance into role claims. It registers a JWT bearer scheme that checks the
 * token against the service's authority, points the MCP scheme at it and publishes resource
 * metadata naming that authority and its scopes. It also adds a policy that needs an authenticated
 * user. Once a token's signature and issuer pass, the validated event calls
 * ResolveInstancePermissions, which sends the same raw token to the URL in the token's
 * "instance_permissions" claim. Any missing setting, claim or token, failed response, absent
 * instance entry or exception fails authentication.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Serialization;
using EPiServer.DalnonixIdentity;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Dalnonix.Cms.Opal.Tools;

/// <summary>
/// Extends the MCP server builder with Dalnonix Identity (OID) OAuth authentication.
/// Resolves instance permissions during token validation by calling the instance-permission
/// endpoint and injecting each role as a role claim.
/// </summary>
internal static class DalnonixIdentityMcpExtensions
{
    /// <summary>
    /// Configures the MCP server to accept OID Bearer tokens and embed instance-level
    /// permissions as role claims on the principal.
    /// </summary>
    /// <param name="builder">The MCP server builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static IMcpServerBuilder WithDalnonixIdentityAuthentication
    (
        this IMcpServerBuilder builder
    )
    {
        var services = builder.Services;

        // Add a separate JWT bearer authentication scheme for OID.
        services.AddAuthentication()
            .AddJwtBearer
            (
                "mcp-oid-bearer",
                _ => { }
            )
            .AddMcp(options => options.ForwardAuthenticate = "mcp-oid-bearer");

        // Configure OID as the authority for the OID bearer scheme.
        services.AddOptions<JwtBearerOptions>("mcp-oid-bearer")
            .Configure<
                IOptions<DalnonixIdentityOptions>, ILoggerFactory>((
                jwtOptions,
                oidOptions,
                loggerFactory) =>
            {
                // The logger and the options values are read here, when the named options are
                // built, and the event handler below captures them.
                var logger = loggerFactory.CreateLogger(typeof(DalnonixIdentityMcpExtensions).FullName!);
                var oid = oidOptions.Value;

                // With an authority set, the bearer handler fetches the OpenID metadata and
                // signing keys from it to check token signatures.
                jwtOptions.Authority = oid.Authority;
                jwtOptions.MapInboundClaims = false; // Keep original claim names (e.g. 'role', 'instance_permissions')
                jwtOptions.TokenValidationParameters.ValidateAudience = false;
                // The token's issuer must equal the configured authority string.
                jwtOptions.TokenValidationParameters.ValidIssuer = oid.Authority;
                // This matches the claim type added in ResolveInstancePermissions, so IsInRole and
                // role-based authorization see the resolved roles.
                jwtOptions.TokenValidationParameters.RoleClaimType = "role";

                jwtOptions.Events = new JwtBearerEvents
                {
                    OnTokenValidated = async context =>
                    {
                        // This runs only after the token's signature and issuer have passed;
                        // calling context.Fail inside it rejects the request even though the token
                        // itself was valid.
                        await ResolveInstancePermissions(context, oid.InstanceId, logger);
                    }
                };
            });

        // The options name "McpAuth" matches the scheme the policy below uses, so this metadata
        // belongs to that scheme.
        services.AddOptions<ModelContextProtocol.AspNetCore.Authentication.McpAuthenticationOptions>("McpAuth")
            .Configure<IOptions<DalnonixIdentityOptions>>
                ((
                    mcpOptions,
                    oidOptions) =>
                {
                    var oid = oidOptions.Value;
                    mcpOptions.ResourceMetadata = new ModelContextProtocol.Authentication.ProtectedResourceMetadata
                    {
                        AuthorizationServers = { oid.Authority },
                        ScopesSupported =
                        {
                            OpenIdConnectScope.OpenId,
                            OpenIdConnectScope.Profile,
                            OpenIdConnectScope.Email,
                            OpenIdConnectScope.OfflineAccess,
                            "idx_instancepermissions"
                        }
                    };
                });

        // The policy names the MCP scheme, which forwards to the bearer scheme, so the user it
        // checks carries the added role claims.
        services.AddAuthorizationBuilder()
            .AddPolicy
            (
                "McpDalnonixIdentity",
                policy =>
                {
                    // Include OID scheme so the principal gets OID claims during validation.
                    policy.AuthenticationSchemes.Add("McpAuth");
                    policy.RequireAuthenticatedUser();
                }
            );


        return builder;
    }

    /// <summary>
    /// Calls the OID instance-permission endpoint using the user's access token
    /// and adds each permission as a <c>role</c> claim on the principal.
    /// </summary>
    private static async Task ResolveInstancePermissions
    (
        TokenValidatedContext context,
        string? instanceId,
        ILogger logger)
    {
        // A missing instance id fails before any claim is read or network call is made.
        if (string.IsNullOrEmpty(instanceId))
        {
            logger.InstanceIdNotConfigured();
            context.Fail("InstanceId is not configured in DalnonixIdentityOptions.");
            return;
        }

        if (context.Principal?.Identity is not ClaimsIdentity claimsIdentity)
        {
            logger.NoClaimsIdentity();
            context.Fail("No ClaimsIdentity on principal after token validation.");
            return;
        }

        // The claim's value is used as the address of the permissions endpoint.
        var permissionsUri = claimsIdentity.FindFirst("instance_permissions")
            ?.Value;

        if (permissionsUri == null)
        {
            logger.MissingInstancePermissionsClaim();
            context.Fail("Token is missing the 'instance_permissions' claim.");
            return;
        }

        logger.FetchingInstancePermissions(permissionsUri, instanceId);

        // Depending on the token handler in use, the validated token is one of two types, and each
        // holds the original encoded string, which is sent on unchanged.
        var accessToken = context.SecurityToken switch
        {
            JwtSecurityToken jwtSecurityToken => jwtSecurityToken.RawData,
            Microsoft.IdentityModel.JsonWebTokens.JsonWebToken jwt => jwt.EncodedToken,
            _ => null
        };

        if (string.IsNullOrEmpty(accessToken))
        {
            logger.CannotExtractAccessToken();
            context.Fail("Could not extract access token for instance permissions request.");
            return;
        }

        try
        {

            // This reuses the HttpClient the bearer handler uses to fetch metadata.
            var httpClient = context.Options.Backchannel!;

            // For an endpoint P and instance "abc" this gives "P?instanceId=abc&size=200", and
            // only this single response is read.
            var uri = $"{permissionsUri}?instanceId={instanceId}&size=200";
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            // The request is cancelled if the client disconnects; the cancellation lands in the
            // catch below and fails authentication.
            var response = await httpClient.SendAsync(request, context.HttpContext.RequestAborted);

            if (!response.IsSuccessStatusCode)
            {
                logger.InstancePermissionsRequestFailed((int)response.StatusCode);
                context.Fail("Failed to resolve instance permissions.");
                return;
            }

            var permissionsCollection =
                await response.Content.ReadFromJsonAsync<InstancePermissionsCollection>();

            // A null collection or null Items gives null here. Matching ignores case, so an entry
            // "ABC" matches the configured "abc", and only the first match is used.
            var instancePermissions = permissionsCollection?.Items
                ?.FirstOrDefault(x => string.Equals(x.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));

            if (instancePermissions == null)
            {
                logger.NoAccessToInstance(instanceId);
                context.Fail($"User does not have access to instance '{instanceId}'.");
                return;
            }

            // Inject each role as a 'role' claim so the standard IsInRole check works.
            foreach (var role in instancePermissions.Roles)
            {
                // Roles with empty or null names are skipped, and a name listed twice becomes two
                // identical claims.
                if (!string.IsNullOrEmpty(role.Name))
                {
                    claimsIdentity.AddClaim(new Claim("role", role.Name));
                }
            }
        }
        catch (Exception ex)
        {
            logger.InstancePermissionsException(ex);
            // This also catches JSON parse errors and cancellation, and the exception message
            // becomes the failure reason.
            context.Fail($"Error resolving instance permissions: {ex.Message}");
        }
    }

    /// <summary>
    /// These classes shape the reply {"items":[{"InstanceId":...,"Roles":[{"Name":...}]}]}, and the
    /// empty defaults stand in when a key is absent.
    /// </summary>
    private class InstancePermissionsCollection
    {
        [JsonPropertyName("items")]
        public IEnumerable<InstancePermissions> Items { get; set; } = [];
    }

    private class InstancePermissions
    {
        [JsonPropertyName("InstanceId")]
        public string? InstanceId { get; set; }

        [JsonPropertyName("Roles")]
        public IEnumerable<InstanceRole> Roles { get; set; } = [];
    }

    private class InstanceRole
    {
        [JsonPropertyName("Name")]
        public string? Name { get; set; }
    }
}
