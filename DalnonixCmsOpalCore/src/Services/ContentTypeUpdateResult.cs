/*
 * Reports a content type update as either success carrying a key or failure carrying an error
 * title and optional detail.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Result of a content type update.
/// </summary>
public record ContentTypeUpdateResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Set only by Succeeded; Failed leaves it null.
    /// </summary>
    public string? Key { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }
    public static ContentTypeUpdateResult Succeeded(string key) =>
        new() { Success = true, Key = key };
    public static ContentTypeUpdateResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
