namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Service for uploading media assets into the CMS content tree.
/// </summary>
public interface IMediaService
{
    /// <summary>
    /// Uploads a media asset by fetching the file content from a URL and saving it as
    /// media content in the CMS (Assets root or a specified container), published immediately.
    /// </summary>
    /// <param name="fileUrl">The URL of the file to download and upload.</param>
    /// <param name="fileName">The desired file name including extension (e.g., "photo.jpg").</param>
    /// <param name="displayName">An optional display name for the media content item.</param>
    /// <param name="contentTypeName">An optional media content type name. When omitted, the type is inferred from the file extension.</param>
    /// <param name="containerGuid">An optional container GUID for the destination folder. When omitted, uploads to the global Assets root.</param>
    /// <param name="accessToken">An optional access token, forwarded only to the vendor's own hosts.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    Task<MediaUploadResult> UploadMediaAsync(
        string fileUrl,
        string fileName,
        string? displayName = null,
        string? contentTypeName = null,
        Guid? containerGuid = null,
        string? accessToken = null,
        CancellationToken cancellationToken = default);
}
