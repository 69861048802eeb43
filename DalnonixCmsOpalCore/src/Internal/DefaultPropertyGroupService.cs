/*
 * Lists and creates property groups, which the CMS stores as tab definitions in
 * ITabDefinitionRepository. Both methods do their work synchronously and return an already
 * completed task. Cancellation is checked only on entry. Any exception is logged and turned into a
 * generic failure result, so callers never see exception details.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Opal.Core.Services;

namespace Dalnonix.Cms.Opal.Core.Internal;

[ServiceConfiguration(typeof(IPropertyGroupService), Lifecycle = ServiceInstanceScope.Transient)]
internal class DefaultPropertyGroupService(
    ITabDefinitionRepository tabDefinitionRepository,
    ILogger<DefaultPropertyGroupService> logger) : IPropertyGroupService
{
    public Task<PropertyGroupListResult> ListPropertyGroupsAsync
    (
        bool includeSystemGroups = true,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Every tab definition is read, and system tabs are filtered out in memory when asked.
            IEnumerable<TabDefinition> tabs = tabDefinitionRepository.List();

            if (!includeSystemGroups)
            {
                // The filter is materialized with ToList so the repository sequence is enumerated
                // once here.
                tabs = tabs.Where(tab => !tab.IsSystemTab).ToList();
            }

            // The key is the tab name, and the display name falls back to it: a tab named SEO with
            // no display name is listed as SEO. The sort order is the tab's SortIndex.
            var groups = tabs
                .Select(tab => new PropertyGroupInfo
                (
                    Key: tab.Name,
                    DisplayName: !string.IsNullOrEmpty(tab.DisplayName) ? tab.DisplayName : tab.Name,
                    SortOrder: tab.SortIndex
                ))
                .ToList();

            return Task.FromResult(PropertyGroupListResult.Succeeded(groups));
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to list property groups");
            return Task.FromResult(PropertyGroupListResult.Failed(
                "Failed to list property groups",
                "An unexpected error occurred. Check server logs for details."));
        }
    }

    public Task<PropertyGroupCreateResult> CreatePropertyGroupAsync
    (
        string key,
        int sortOrder,
        string? displayName = null,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Check for duplicate key
            var existing = tabDefinitionRepository.List()
                .FirstOrDefault(t => string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                return Task.FromResult(PropertyGroupCreateResult.Failed(
                    "Property group already exists",
                    $"A property group with key '{key}' already exists."));
            }

            // A null displayName is stored as is; listing then shows the key in its place.
            TabDefinition tabDefinition = new()
            {
                Name = key,
                SortIndex = sortOrder,
                DisplayName = displayName
            };

            tabDefinitionRepository.Save(tabDefinition);

            logger.LogInformation(
                "Created property group '{Key}' with sort order {SortOrder}",
                key,
                sortOrder);

            // On success the result carries no data, because the caller already holds the key and
            // sort order.
            return Task.FromResult(PropertyGroupCreateResult.Succeeded());
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to create property group '{Key}'", key);
            return Task.FromResult(PropertyGroupCreateResult.Failed(
                "Failed to create property group",
                "An unexpected error occurred. Check server logs for details."));
        }
    }
}
