/*
 * Names the shared-secret authentication scheme and authorization policy used for registration.
 */
namespace Dalnonix.Cms.Opal.Tools.Authentication;

public static class McpDefaults
{
    public const string McpClientSecretScheme = "mcp-client-secret";
    public const string McpClientSecretPolicy = "McpClientSecret";
}
