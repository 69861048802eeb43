namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of fetching content type details.
/// </summary>
public record ContentTypeDetailsResult
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Optional content type details. Populated on success.
    /// </summary>
    public ContentTypeDetails? ContentType { get; init; }

    /// <summary>
    /// Optional error title when the operation fails.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Optional error details when the operation fails.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result containing content type details.
    /// </summary>
    /// <param name="contentType">The requested content type details.</param>
    /// <returns>A successful <see cref="ContentTypeDetailsResult"/>.</returns>
    public static ContentTypeDetailsResult Succeeded(ContentTypeDetails contentType) =>
        new()
        {
            Success = true,
            ContentType = contentType,
        };

    /// <summary>
    /// Creates a failed result indicating the content type details could not be retrieved.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentTypeDetailsResult"/>.</returns>
    public static ContentTypeDetailsResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
