namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of deleting content.
/// </summary>
public record ContentDeleteResult
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Optional GUID of the deleted content.
    /// </summary>
    public Guid? ContentGuid { get; init; }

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
    /// <param name="contentGuid">The GUID of the deleted content.</param>
    /// <returns>A successful <see cref="ContentDeleteResult"/>.</returns>
    public static ContentDeleteResult Succeeded(Guid contentGuid) =>
        new()
        {
            Success = true,
            ContentGuid = contentGuid,
        };

    /// <summary>
    /// Creates a failed delete result.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentDeleteResult"/>.</returns>
    public static ContentDeleteResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
