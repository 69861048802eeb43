namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of creating a language/audience variation.
/// </summary>
public record ContentVariationResult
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
    /// Optional name of the variation created. Populated on success.
    /// </summary>
    public string? Variation { get; init; }

    /// <summary>
    /// Optional error title when the operation fails.
    /// </summary>
    public string? ErrorTitle { get; init; }

    /// <summary>
    /// Optional error details when the operation fails.
    /// </summary>
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Creates a successful result indicating the variation was successfully created.
    /// </summary>
    /// <param name="contentGuid">The GUID of the content.</param>
    /// <param name="version">The version of the content.</param>
    /// <param name="variation">The name of the variation created.</param>
    /// <returns>A successful <see cref="ContentVariationResult"/>.</returns>
    public static ContentVariationResult Succeeded(Guid contentGuid, string version, string variation) =>
        new()
        {
            Success = true,
            ContentGuid = contentGuid,
            ContentVersion = version,
            Variation = variation,
        };

    /// <summary>
    /// Creates a failed result indicating the variation creation operation failed.
    /// </summary>
    /// <param name="title">The error title.</param>
    /// <param name="detail">Optional error details.</param>
    /// <returns>A failed <see cref="ContentVariationResult"/>.</returns>
    public static ContentVariationResult Failed(string title, string? detail = null) =>
        new()
        {
            Success = false,
            ErrorTitle = title,
            ErrorDetail = detail,
        };
}
