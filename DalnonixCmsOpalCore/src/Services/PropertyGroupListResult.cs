namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// A CMS property group.
/// </summary>
/// <param name="Key">The group key.</param>
/// <param name="DisplayName">The group's display name.</param>
/// <param name="SortOrder">The group's sort order.</param>
public record PropertyGroupInfo(string Key, string DisplayName, int SortOrder);

/// <summary>
/// Outcome of listing a content type's CMS property groups.
/// </summary>
public record PropertyGroupListResult
{
    /// <summary>
    /// Whether the listing succeeded. When true, <see cref="PropertyGroups"/> holds the CMS groups.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The CMS property groups, when <see cref="Success"/> is true.
    /// </summary>
    public IReadOnlyList<PropertyGroupInfo>? PropertyGroups { get; init; }

    /// <summary>
    /// The error title of a failed listing; <see langword="null"/> when <see cref="Success"/> is true.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// The error detail of a failed listing; <see langword="null"/> when <see cref="Success"/> is true.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static PropertyGroupListResult Succeeded(IReadOnlyList<PropertyGroupInfo> propertyGroups)
        => new() { Success = true, PropertyGroups = propertyGroups };

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static PropertyGroupListResult Failed(string title, string? detail = null)
        => new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
