/*
 * Wraps the CMS applications repository so that searches for applications in role settings also
 * offer the configured client application name. Synchronization goes straight to the wrapped
 * repository. Only search results change: the name is added when it matches the search and is not
 * already listed.
 */
using EPiServer.Security.Internal;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Opal.Tools.Authentication.ClientSecret;

/// <summary>
/// Wraps an ISynchronizedApplicationsRepository and adds the configured MCP client
/// application name to the search results.
/// </summary>
internal class McpApplicationsRepository : ISynchronizedApplicationsRepository
{
    private readonly ISynchronizedApplicationsRepository _inner;
    private readonly McpClientSecretOptions _options;

    public McpApplicationsRepository(
        ISynchronizedApplicationsRepository inner,
        IOptions<McpClientSecretOptions> options)
    {
        _inner = inner;
        _options = options.Value;
    }

    public Task SynchronizeAsync(string applicationName)
    {
        return _inner.SynchronizeAsync(applicationName);
    }

    public async Task<IEnumerable<string>> FindApplicationsAsync(string partOfName)
    {
        var apps = (await _inner.FindApplicationsAsync(partOfName)).ToList();

        // Strips % characters from both ends, so '%mcp%' becomes 'mcp' and matches 'MCP Client' by
        // substring. A null or all-% search matches any configured name.
        var trimmed = partOfName?.Trim('%');
        if (!string.IsNullOrEmpty(_options.ApplicationName)
            && (string.IsNullOrEmpty(trimmed)
                || _options.ApplicationName.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            && !apps.Contains(_options.ApplicationName, StringComparer.OrdinalIgnoreCase))
        {
            apps.Add(_options.ApplicationName);
            // Sorting again puts the added name in order instead of at the end. It also sorts the
            // wrapped repository's results.
            apps.Sort(StringComparer.OrdinalIgnoreCase);
        }

        return apps;
    }
}
