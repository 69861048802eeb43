namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Outcome of creating a CMS property group on a content type.
/// </summary>
public record PropertyGroupCreateResult
{
    /// <summary>
    /// Whether the group was created. When false, <see cref="ErrorTitle"/> and
    /// <see cref="ErrorDetail"/> indicate what failed.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The error title of a failed creation; <see langword="null"/> when <see cref="Success"/> is true.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// The error detail of a failed creation; <see langword="null"/> when <see cref="Success"/> is true.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static PropertyGroupCreateResult Succeeded()
        => new() { Success = true };

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static PropertyGroupCreateResult Failed(string title, string? detail = null)
        => new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
