/*
 * Settings for shared-secret sign-in. A null or empty Secret turns it off.
 */
namespace Dalnonix.Cms.Opal.Tools.Authentication.ClientSecret;

public class McpClientSecretOptions
{
    public string? Secret { get; set; }

    public string ApplicationName { get; set; } = "MCP Client";
}
