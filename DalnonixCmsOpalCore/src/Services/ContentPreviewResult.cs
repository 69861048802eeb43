namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of fetching content previews in various languages and target audiences.
/// </summary>
public record ContentPreviewResult
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Optional GUID of the content. Populated on success.
    /// </summary>
    public Guid? ContentGuid { get; init; }

    /// <summary>
    /// Optional content version. Populated on success.
    /// </summary>
    public int? ContentVersion { get; init; }

    /// <summary>
    /// Optional list of previews for different languages and audiences. Populated on success.
    /// </summary>
    public List<ContentPreview>? Previews { get; init; }

    /// <summary>
    /// Optional error title when the operation fails.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Optional error details when the operation fails.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result indicating the content preview was successfully fetched.
    /// </summary>
    /// <param name="contentGuid">The GUID of the content.</param>
    /// <param name="contentVersion">The version of the content.</param>
    /// <param name="previews">The list of previews for different languages and audiences.</param>
    /// <returns>A successful <see cref="ContentPreviewResult"/>.</returns>
    public static ContentPreviewResult Succeeded(
        Guid contentGuid,
        int contentVersion,
        List<ContentPreview> previews) =>
        new()
        {
            Success = true,
            ContentGuid = contentGuid,
            ContentVersion = contentVersion,
            Previews = previews,
        };

    /// <summary>
    /// Creates a failed result indicating the content preview fetch operation failed.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentPreviewResult"/>.</returns>
    public static ContentPreviewResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
