/*
 * Moves a content item to the wastebasket by its GUID key, using two entry points. ExecuteAsync
 * checks the request's authorization data and returns problem objects, while Execute takes the
 * principal directly and returns a JSON string or throws McpException. Both call ExecuteCore,
 * which impersonates the user, parses the key and asks the content service to delete the item.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Dalnonix.Cms.Opal.Core;
using Dalnonix.Cms.Opal.Core.Services;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Cms.Opal.Tools.Content.Items;

[McpServerToolType]
internal class DeleteContentItemTool(
    ITalroRiaTokenHelper talroRiaTokenHelper,
    IUserImpersonationService userImpersonationService,
    IContentService contentService)
{
    private const string ToolDescription = """
                                           Moves a content item to the wastebasket (soft delete).
                                           This is a non-destructive operation — the content item is moved to the CMS wastebasket and can be restored by an editor if needed.
                                           Use this tool when the user wants to delete, remove, or discard a content item.
                                           """;

    [OpalTool(Name = "paas_cms_delete_content_item")]
    [OpalAuthorization("TalroRia", "default")]
    [Description(ToolDescription)]
    public async Task<object> ExecuteAsync(
        DeleteContentItemParameters parameters,
        OpalToolContext context)
    {
        var (user, authorizationError) = await talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authorizationError is not null)
        {
            return OpalProblem.AuthorizationFailed(authorizationError);
        }

        try
        {
            // Only ToolExecutionException, from a bad key or a failed service result, becomes a
            // problem object; other exceptions propagate.
            return await ExecuteCore(user!, userImpersonationService, contentService, parameters.ContentKey);
        }
        catch (ToolExecutionException ex)
        {
            return OpalProblem.Create(ex.Title, ex.Detail);
        }
    }

    [McpServerTool(Name = "paas_cms_delete_content_item")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        [Description("The key (GUID) of the content item to delete.")]
        string contentKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(user, userImpersonationService, contentService, contentKey);
            return JsonSerializer.Serialize(result);
        }
        catch (ToolExecutionException ex)
        {
            // Title and detail are joined as "Title: Detail" in the MCP error.
            throw new McpException($"{ex.Title}: {ex.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentService contentService,
        string contentKey)
    {
        // Impersonation comes before the key check, so the delete call runs under this user's
        // identity.
        userImpersonationService.Impersonate(user);

        // The key is accepted with or without hyphens. Anything Guid.TryParse rejects, such as an
        // empty string, stops here before the service is called.
        if (!Guid.TryParse(contentKey, out var contentGuid))
        {
            throw new ToolExecutionException(
                "Invalid content key",
                "ContentKey must be a valid GUID format (with or without hyphens).");
        }

        var result = await contentService.DeleteContentItemAsync(contentGuid);

        if (!result.Success)
        {
            // A failed result is expected to carry both error fields, which become the title and
            // detail of the reported error.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        // The reported key is taken from the service result rather than from the request text.
        return new
        {
            success = true,
            contentKey = result.ContentGuid.ToString(),
            message = "Content item moved to wastebasket successfully."
        };
    }
}

/// <summary>
/// Opal input: ContentKey is required and limited to 68 characters before it reaches the GUID
/// parse.
/// </summary>
internal class DeleteContentItemParameters
{
    [Required]
    [MaxLength(68)]
    [Description("The unique identifier (GUID) of the content item to delete. Should be a GUID format (with or without hyphens).")]
    public required string ContentKey { get; set; }
}
