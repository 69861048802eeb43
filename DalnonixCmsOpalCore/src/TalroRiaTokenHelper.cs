/*
 * Checks the bearer token sent with an Opal request against the configured identity authority and,
 * if it passes, adds the roles the user holds on the requested instance. The public Authorize
 * reads instance_id and access_token from the credentials and hands them to the private overload.
 * That overload validates the token's signature, issuer and lifetime with signing keys from the
 * authority's JWKS endpoint, which are cached for an hour. It then calls the URL in the token's
 * instance_permissions claim with the same token and requires an entry for that instance. The
 * result is either a principal or an error message.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.DalnonixIdentity;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Core;

[ServiceConfiguration(typeof(ITalroRiaTokenHelper))]
public class TalroRiaTokenHelper : ITalroRiaTokenHelper
{
    private readonly IMemoryCache                     _cache;
    private readonly ILogger<TalroRiaTokenHelper>       _logger;
    private readonly IOptions<DalnonixIdentityOptions> _identityOptions;

    public TalroRiaTokenHelper(IMemoryCache cache, ILogger<TalroRiaTokenHelper> logger, IOptions<DalnonixIdentityOptions> identityOptions)
    {
        _cache           = cache;
        _logger          = logger;
        _identityOptions = identityOptions;
    }

    /// <summary>
    /// Success gives (principal, null). Missing data gives a null principal and a message without
    /// logging; only failures from the token check are logged with the instance id.
    /// </summary>
    public async Task<(ClaimsPrincipal? Principal, string? Error)> Authorize(OpalAuthorizationData? authorizationData)
    {
        if (authorizationData is null)
        {
            return (null, "Authorization data is missing");
        }

        // Both keys must be present, and the same message is returned whichever one is absent.
        if (!authorizationData.Credentials.TryGetValue("instance_id", out var instanceId)
            || !authorizationData.Credentials.TryGetValue("access_token", out var bearerToken))
        {
            return (null, "Authorization credentials are missing");
        }

        // Authority is both the expected issuer and the base of the key endpoint, for example keys
        // are read from "{Authority}/v1/keys".
        var (principal, error) = await Authorize(instanceId, bearerToken, _identityOptions.Value.Authority);

        if (principal is null)
        {
            _logger.LogWarning("Authorization failed for instance '{InstanceId}': {Error}", instanceId, error);
            return (null, error);
        }

        return (principal, error);
    }

    /// <summary>
    /// Every exception thrown here, such as a bad signature, an expired token, a failed HTTP call
    /// or malformed JSON, is caught and its message is returned as the error.
    /// </summary>
    private async Task<(ClaimsPrincipal? Principal, string? Error)> Authorize(string instanceId, string bearerToken, string expectedIssuer)
    {
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            // Issuer, lifetime and signing key are checked, audience is not, and a token without
            // an expiry is rejected.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer           = true,
                ValidIssuer              = expectedIssuer,
                ValidateAudience         = false,
                ValidateLifetime         = true,
                RequireExpirationTime    = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys        = await GetSigningKeysFromJwks($"{expectedIssuer}/v1/keys"),
                NameClaimType            = ClaimTypes.NameIdentifier
            };

            // ValidateToken throws on failure. With the handler's default inbound claim mapping, a
            // sub claim shows up as ClaimTypes.NameIdentifier, which the check below reads.
            var principal = tokenHandler.ValidateToken(bearerToken, validationParameters, out _);

            var userName = principal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userName))
            {
                return (null, "User name not found in token");
            }

            var instancePermissionsClaim = principal.Claims.FirstOrDefault(c => c.Type == "instance_permissions");
            if (instancePermissionsClaim is null)
            {
                return (null, "Instance permissions claim not found in token");
            }

            // The claim value is used as a URL, and a single response of up to 200 items is read;
            // no further pages are requested.
            var permissionsUrl = $"{instancePermissionsClaim.Value}?size=200";

            using var httpClient = new HttpClient();
            // The caller's own token is forwarded, so the permissions service sees the same user.
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

            var response = await httpClient.GetAsync(permissionsUrl);
            if (!response.IsSuccessStatusCode)
            {
                return (null, $"Failed to fetch instance permissions: {response.StatusCode}");
            }

            var permissions = await response.Content.ReadFromJsonAsync<InstancePermissionsCollection>();

            // Instance ids are compared case-insensitively, and the first matching entry is used.
            var instancePermissions = permissions?.Items?.FirstOrDefault(x => string.Equals(x.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            if (instancePermissions is null)
            {
                return (null, $"User doesn't have access to the instance '{instanceId}'.");
            }

            // Each role name becomes a ClaimTypes.Role claim on the returned principal, so later
            // role checks see the instance roles.
            if (principal.Identity is ClaimsIdentity identityClaims)
            {
                foreach (var role in instancePermissions.Roles)
                {
                    identityClaims.AddClaim(new Claim(ClaimTypes.Role, role.Name));
                }
            }

            return (principal, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private async Task<SecurityKey[]> GetSigningKeysFromJwks(string jwksUri)
    {
        // The cache key is fixed, so a single key set is shared whatever jwksUri is passed. The
        // factory runs only on a miss, and the entry expires one hour after it is created.
        return await _cache.GetOrCreateAsync("signing-keys", async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1);

            using var httpClient = new HttpClient();
            var jwks = await httpClient.GetStringAsync(jwksUri);
            using var jwksDoc = JsonDocument.Parse(jwks);
            // GetProperty throws if the document has no "keys" member, and the caller's catch
            // turns that into an error.
            var keys = jwksDoc.RootElement.GetProperty("keys");

            // Each array entry's raw JSON is parsed into a JsonWebKey, so the validator can choose
            // among all the published keys.
            return keys.EnumerateArray()
#pragma warning disable CA1416
                .Select(k => new JsonWebKey(k.GetRawText()))
                .Cast<SecurityKey>()
#pragma warning restore CA1416
                .ToArray();
        })!;
    }

    /// <summary>
    /// Shapes of the permissions response. Items defaults to an empty list when the JSON omits it.
    /// </summary>
    private sealed class InstancePermissionsCollection
    {
        [JsonPropertyName("items")]
        public IEnumerable<InstancePermissions> Items { get; set; } = new List<InstancePermissions>();
    }

    private sealed class InstancePermissions
    {
        [JsonPropertyName("InstanceId")]
        public string? InstanceId { get; set; }

        [JsonPropertyName("ProductName")]
        public string? ProductName { get; set; }

        /// <summary>
        /// Defaults to empty when the JSON omits Roles, so an instance entry without roles still
        /// authorizes but adds no role claims.
        /// </summary>
        [JsonPropertyName("Roles")]
        public IEnumerable<UserRole> Roles { get; set; } = new List<UserRole>();
    }

    private sealed class UserRole
    {
        [JsonPropertyName("Id")]
        public string? Id { get; set; }

        [JsonPropertyName("Name")]
        public string? Name { get; set; }
    }
}
