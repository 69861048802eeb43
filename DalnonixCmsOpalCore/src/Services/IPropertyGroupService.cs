/*
 * Declares listing and creating property groups, which DefaultPropertyGroupService implements on
 * tab definitions.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public interface IPropertyGroupService
{
    /// <summary>
    /// System groups are included unless the caller passes false.
    /// </summary>
    Task<PropertyGroupListResult> ListPropertyGroupsAsync(
        bool includeSystemGroups = true,
        CancellationToken cancellationToken = default);

    Task<PropertyGroupCreateResult> CreatePropertyGroupAsync(
        string key,
        int sortOrder,
        string? displayName = null,
        CancellationToken cancellationToken = default);
}
