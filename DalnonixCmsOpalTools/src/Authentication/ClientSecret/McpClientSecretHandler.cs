/*
 * Signs in requests whose Authorization header holds the configured shared secret, producing a
 * principal named after the configured application with the CmsAdmins role. If no secret is
 * configured or the header is absent, it returns no result so other schemes can still run. A
 * mismatch fails. Options are read once from CurrentValue in the constructor, so this instance
 * does not see later changes to them.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Opal.Tools.Authentication.ClientSecret;

internal class McpClientSecretHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly McpClientSecretOptions _clientSecretOptions;

    public McpClientSecretHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        IOptionsMonitor<McpClientSecretOptions> clientSecretOptions,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
        _clientSecretOptions = clientSecretOptions.CurrentValue;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (string.IsNullOrEmpty(_clientSecretOptions.Secret))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var header = Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(header))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // Accept the raw secret as the Authorization header value.
        var provided = header.Trim();
        var providedBytes = Encoding.UTF8.GetBytes(provided);
        var expectedBytes = Encoding.UTF8.GetBytes(_clientSecretOptions.Secret);

        // FixedTimeEquals returns false at once when the lengths differ. Otherwise its running
        // time does not depend on where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid client secret."));
        }

        var claims = new[]
        {
            new Claim(ClaimTypes.Name, _clientSecretOptions.ApplicationName),
            new Claim(ClaimTypes.Role, "CmsAdmins"),
        };

        // Giving the scheme as the authentication type makes IsAuthenticated true. An identity
        // without one counts as anonymous.
        var identity = new ClaimsIdentity(claims, McpDefaults.McpClientSecretScheme);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, McpDefaults.McpClientSecretScheme);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
