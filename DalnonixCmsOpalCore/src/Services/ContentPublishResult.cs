namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of publishing content.
/// </summary>
public record ContentPublishResult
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
    public string? ContentVersion { get; init; }

    /// <summary>
    /// Optional new status of the content. Populated on success.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Optional error title when the operation fails.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Optional error details when the operation fails.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result indicating the publish operation succeeded.
    /// </summary>
    /// <param name="contentGuid">The GUID of the content.</param>
    /// <param name="contentVersion">The version of the content.</param>
    /// <param name="status">The new status of the content.</param>
    /// <returns>A successful <see cref="ContentPublishResult"/>.</returns>
    public static ContentPublishResult Succeeded(Guid contentGuid, string contentVersion, string status) =>
        new()
        {
            Success = true,
            ContentGuid = contentGuid,
            ContentVersion = contentVersion,
            Status = status,
        };

    /// <summary>
    /// Creates a failed result indicating the publish operation failed.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentPublishResult"/>.</returns>
    public static ContentPublishResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
