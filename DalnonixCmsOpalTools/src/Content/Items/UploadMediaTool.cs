/*
 * Uploads a media file fetched from a web address into the CMS for an administrator, exposed both
 * as an Opal tool and as an MCP tool. ExecuteAsync first authorizes the Opal request and reads an
 * optional access token from its credentials, while the static Execute receives a user that is
 * already resolved. Both delegate to ExecuteCore, which impersonates the user, requires the admin
 * role, parses the optional container GUID, calls the media service and turns the result into an
 * anonymous success object. Failures travel as UnauthorizedAccessException or
 * ToolExecutionException, and each entry point maps them to its own error form: problem objects
 * for Opal, McpException for MCP.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

/// <summary>
/// Parameters for the UploadMediaTool.
/// </summary>
internal class UploadMediaParameters
{
    /// <summary>
    /// The URL to download the media file from.
    /// </summary>
    [Required]
    [Description("The URL to download the media file from. Must be a valid HTTP or HTTPS URL pointing to a publicly accessible file.")]
    public required string FileUrl { get; set; }

    /// <summary>
    /// The file name with extension.
    /// </summary>
    [Required]
    [MaxLength(255)]
    [Description("The filename with extension (e.g., 'photo.jpg', 'logo.png', 'video.mp4'). The extension determines the MIME type and must be present.")]
    public required string FileName { get; set; }

    /// <summary>
    /// Optional display name for the media item.
    /// </summary>
    [MaxLength(255)]
    [Description("Optional display name for the media item in CMS. If omitted, defaults to the fileName value.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Optional CMS content type name.
    /// </summary>
    [MaxLength(256)]
    [Description("Optional CMS content type name. If omitted, the tool automatically selects the correct media content type by matching the file extension against types registered on the CMS instance.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// Optional parent container GUID.
    /// </summary>
    [MaxLength(68)]
    [Description("Optional parent container GUID for the uploaded media. Defaults to the global shared asset folder. Use this to organize media in specific folders.")]
    public string? Container { get; set; }
}

/// <summary>
/// The class carries both registrations: McpServerToolType for MCP discovery, and the OpalTool
/// attribute on ExecuteAsync for Opal.
/// </summary>
[McpServerToolType]
internal class UploadMediaTool
{
    /// <summary>
    /// Both entry points use this constant in their Description attributes, so the two
    /// registrations show identical text.
    /// </summary>
    private const string ToolDescription =
        """
        Uploads a media file to the CMS by downloading it from a URL. The file is automatically published after upload.

        The tool auto-detects the CMS media content type from the file extension (e.g., .jpg → ImageData, .pdf → MediaData).
        If the extension is not recognized, specify the ContentType parameter explicitly.

        IMPORTANT: The URL must be publicly accessible or hosted on a trusted Dalnonix domain. Private/internal network URLs are rejected.
        """;

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IMediaService _mediaService;

    public UploadMediaTool(ITalroRiaTokenHelper talroRiaTokenHelper, IUserImpersonationService userImpersonationService, IMediaService mediaService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _mediaService = mediaService;
    }

    /// <summary>
    /// Uploads a media file to the CMS by downloading it from a URL.
    /// </summary>
    [OpalTool(Name = "paas_cms_upload_media")]
    [OpalAuthorization("TalroRia", "default", true)]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(UploadMediaParameters parameters, OpalToolContext context)
    {
        // An authorization failure returns a problem object at once, before any impersonation or
        // role check runs.
        var (principal, failure) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (failure is not null)
        {
            return OpalProblem.AuthorizationFailed(failure);
        }

        try
        {
            string? accessToken = null;
            // If AuthorizationData is null, the conditional access skips the lookup. If the
            // "access_token" key is absent, TryGetValue leaves the out value null. Either way the
            // upload goes ahead with a null token, just as on the MCP path.
            context.AuthorizationData?.Credentials.TryGetValue("access_token", out accessToken);
            // The null-forgiving operator on principal relies on Authorize returning a principal
            // whenever it returns no failure.
            return await ExecuteCore(principal!, _userImpersonationService, _mediaService, parameters.FileUrl, parameters.FileName, parameters.DisplayName, parameters.ContentType, parameters.Container, accessToken, context.CancellationToken);
        }
        catch (UnauthorizedAccessException x)
        {
            // Only these two exception types become problem results; any other exception from
            // ExecuteCore propagates out of the tool.
            return OpalProblem.AccessDenied(x.Message);
        }
        catch (ToolExecutionException x)
        {
            return OpalProblem.Create(x.Title, x.Detail);
        }
    }

    /// <summary>
    /// The MCP server supplies the parameters without descriptions (user, services, cancellation
    /// token); the described ones form the tool's arguments. This path always passes a null access
    /// token.
    /// </summary>
    [McpServerTool(Name = "paas_cms_upload_media"), Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IMediaService mediaService,
        [Description("The URL to download the media file from. Must be publicly accessible.")] string fileUrl,
        [Description("The filename with extension (e.g., 'photo.jpg'). The extension determines the MIME type.")] string fileName,
        [Description("Optional display name for the media item. Defaults to fileName.")] string? displayName = null,
        [Description("Optional CMS content type name. Auto-detected from file extension if omitted.")] string? contentType = null,
        [Description("Optional parent container GUID for the uploaded media.")] string? container = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(user, userImpersonationService, mediaService, fileUrl, fileName, displayName, contentType, container, null, cancellationToken);
            // The anonymous object is serialized with default System.Text.Json settings, so the
            // lowercase member names written in ExecuteCore appear in the JSON unchanged.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException x)
        {
            throw new McpException(x.Message);
        }
        catch (ToolExecutionException x)
        {
            // Title and detail are joined with ": ", so a failure titled "Invalid container"
            // reaches the client as a single message beginning "Invalid container: ".
            throw new McpException(x.Title + ": " + x.Detail);
        }
    }

    private static async Task<object> ExecuteCore(ClaimsPrincipal user, IUserImpersonationService userImpersonationService, IMediaService mediaService, string fileUrl, string fileName, string? displayName, string? contentType, string? container, string? accessToken, CancellationToken cancellationToken)
    {
        // Impersonation happens before the admin check, so it takes place even for a user who is
        // then refused.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        Guid? containerGuid = null;
        // A null or empty container leaves containerGuid null, and null is what the service
        // receives.
        if (!string.IsNullOrEmpty(container))
        {
            // Guid.TryParse accepts the 32-digit form with or without hyphens. Any other input
            // fails here, before the media service is called, so an invalid container never starts
            // a download.
            if (!Guid.TryParse(container, out var parsedContainerGuid))
            {
                throw new ToolExecutionException("Invalid container", "Container must be a valid GUID format (with or without hyphens).");
            }
            containerGuid = parsedContainerGuid;
        }

        var result = await mediaService.UploadMediaAsync(fileUrl, fileName, displayName, contentType, containerGuid, accessToken, cancellationToken);
        if (!result.Success)
        {
            // The service's own title and detail reach the caller unchanged through the entry
            // points' catch blocks.
            throw new ToolExecutionException(result.ErrorTitle, result.ErrorDetail);
        }

        // This assumes a successful result always carries ContentGuid, ContentVersion and
        // DisplayName; the ! operators only suppress nullability warnings.
        return new
        {
            success = true,
            contentKey = result.ContentGuid!.Value.ToString(),
            contentVersion = result.ContentVersion!,
            displayName = result.DisplayName!,
            message = $"Media '{result.DisplayName}' uploaded and published successfully."
        };
    }
}
