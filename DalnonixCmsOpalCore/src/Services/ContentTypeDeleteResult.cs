namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of deleting a content type.
/// </summary>
public record ContentTypeDeleteResult
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Optional key of the deleted content type.
    /// </summary>
    public string? DeletedContentTypeKey { get; init; }

    /// <summary>
    /// Optional error title when the operation fails.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Optional error details when the operation fails.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful delete result.
    /// </summary>
    /// <param name="contentTypeKey">The key of the deleted content type.</param>
    /// <returns>A successful <see cref="ContentTypeDeleteResult"/>.</returns>
    public static ContentTypeDeleteResult Succeeded(string contentTypeKey) =>
        new()
        {
            Success = true,
            DeletedContentTypeKey = contentTypeKey,
        };

    /// <summary>
    /// Creates a failed delete result.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentTypeDeleteResult"/>.</returns>
    public static ContentTypeDeleteResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
