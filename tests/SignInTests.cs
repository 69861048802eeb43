/*
 * Checks how the test host admits callers: the MCP endpoint against the configured shared secret,
 * the applications search against the configured client name, and the Opal endpoint against its
 * access tokens. All requests go through the shared HostFixture, which issues tokens and can build
 * a factory with a different secret.
 */
using System.Security.Cryptography;
using EPiServer.Security.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace DalnonixCmsOpal.Tests;

[Collection("host")]
public class SignInTests(HostFixture host)
{
    [Theory]
    [InlineData(HostFixture.Secret, 200)]
    [InlineData("wrong-secret", 401)]
    [InlineData(null, 401)]
    public async Task Mcp_RequiresTheConfiguredSecret(string? secret, int status)
    {
        var (response, _) = await host.Mcp("tools/list", new { }, secret);
        Assert.Equal(status, (int)response.StatusCode);
    }

    [Fact]
    public async Task Mcp_EmptyConfiguredSecret_TurnsTheSchemeOff()
    {
        // A separate factory built with an empty configured secret, disposed when the test ends;
        // even a nonempty caller secret then gets 401.
        await using var factory = host.WithSecret(host.Factory, "");
        var (response, _) = await host.Mcp("tools/list", new { }, "anything", factory);
        Assert.Equal(401, (int)response.StatusCode);
    }

    [Fact]
    public async Task ApplicationsSearch_OffersTheConfiguredApplicationName()
    {
        var repository = host.Services.GetRequiredService<ISynchronizedApplicationsRepository>();
        // A pattern around the configured name returns it, while an unrelated term does not.
        Assert.Contains("MCP Client", await repository.FindApplicationsAsync("%mcp%"));
        Assert.DoesNotContain("MCP Client", await repository.FindApplicationsAsync("other"));
    }

    [Fact]
    public async Task Opal_RefusesTokensWithoutAccessOrWithABadSignature()
    {
        // A token for another instance is refused with 400 and an error title, not with 401.
        var (status, body) = await host.Opal("paas_cms_list_content_types", new { }, instance: "another-instance");
        Assert.Equal(400, status);
        Assert.Equal("Authorization failed", body.GetProperty("title").GetString());

        // A freshly generated 2048-bit RSA key the host never saw signs this admin token, so its
        // signature cannot be verified.
        var forged = host.Identity.IssueToken("admin", new RsaSecurityKey(RSA.Create(2048)) { KeyId = "forged" });
        (status, body) = await host.Opal("paas_cms_list_content_types", new { }, token: forged);
        Assert.Equal(400, status);
        Assert.Equal("Authorization failed", body.GetProperty("title").GetString());
    }
}
