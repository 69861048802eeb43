/*
 * Outcome of a media upload: success holds the new item's GUID, version string and display name,
 * while failure holds an error title and optional detail and leaves those three fields null.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public record MediaUploadResult
{
    public bool Success { get; init; }
    public Guid? ContentGuid { get; init; }
    public string? ContentVersion { get; init; }
    public string? DisplayName { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static MediaUploadResult Succeeded(Guid contentGuid, string contentVersion, string displayName) =>
        new() { Success = true, ContentGuid = contentGuid, ContentVersion = contentVersion, DisplayName = displayName };

    public static MediaUploadResult Failed(string title, string? detail = null) =>
        new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
