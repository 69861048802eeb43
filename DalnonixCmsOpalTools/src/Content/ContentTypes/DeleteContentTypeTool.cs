/*
 * Exposes content type deletion as one tool that can be reached two ways. The Opal entry point
 * first authorizes an TalroRia token from the tool context, while the remote MCP entry point
 * receives a ClaimsPrincipal that is already resolved. Both lead into a shared static core that
 * impersonates the user, requires the admin role and asks the content types service to delete the
 * key. The core signals failure by throwing, and each entry point turns those exceptions into its
 * own protocol's error form: an Opal problem object or an McpException. On success the core
 * returns an anonymous object carrying the deleted key, which the MCP path serializes to JSON.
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

namespace Dalnonix.Cms.Opal.Tools.Content.ContentTypes;

[McpServerToolType]
internal class DeleteContentTypeTool
{
    /// <summary>
    /// Both entry points share this text, so Opal and MCP clients see the same tool description.
    /// </summary>
    private const string ToolDescription =
        "Performs a non-disruptive deletion of a content type in CMS. " +
        "It will only delete the content type if there are no content instances of that type.";

    private readonly ITalroRiaTokenHelper _talroRiaTokenHelper;
    private readonly IUserImpersonationService _userImpersonationService;
    private readonly IContentTypesService _contentTypesService;

    public DeleteContentTypeTool(
        ITalroRiaTokenHelper talroRiaTokenHelper,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService)
    {
        _talroRiaTokenHelper = talroRiaTokenHelper;
        _userImpersonationService = userImpersonationService;
        _contentTypesService = contentTypesService;
    }

    /// <summary>
    /// Opal entry point: deletes a non-disruptive content type.
    /// </summary>
    [OpalTool(Name = "paas_cms_delete_content_type")]
    [Description(ToolDescription)]
    [OpalAuthorization("TalroRia")]
    public async Task<object> ExecuteAsync(DeleteContentTypeParameters parameters, OpalToolContext context)
    {
        // A failed authorization returns a problem object instead of throwing, so no impersonation
        // or admin check runs when the token is rejected.
        var (claimsPrincipal, authError) = await _talroRiaTokenHelper.Authorize(context.AuthorizationData);
        if (authError is not null)
        {
            return OpalProblem.AuthorizationFailed(authError);
        }

        try
        {
            // The null-forgiving operator relies on Authorize supplying a principal whenever
            // authError is null.
            return await ExecuteCore(
                _userImpersonationService,
                _contentTypesService,
                claimsPrincipal!,
                parameters.ContentTypeKey,
                cancellationToken: context.CancellationToken);
        }
        catch (UnauthorizedAccessException access)
        {
            return OpalProblem.AccessDenied(access.Message);
        }
        catch (ToolExecutionException toolEx)
        {
            return OpalProblem.Create(toolEx.Title, toolEx.Detail);
        }
    }

    /// <summary>
    /// Remote MCP entry point: deletes a non-disruptive content type.
    /// </summary>
    [McpServerTool(Name = "paas_cms_delete_content_type")]
    [Description(ToolDescription)]
    public static async Task<string> Execute(
        ClaimsPrincipal user,
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        [Description("The key of an existing content type in CMS to delete.")]
        string contentTypeKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ExecuteCore(
                userImpersonationService,
                contentTypesService,
                user,
                contentTypeKey,
                cancellationToken);

            // Uses the default System.Text.Json options, so the property name keeps the spelling
            // given in the core, e.g. {"deletedContentTypeKey":"HeroBlock"}.
            return JsonSerializer.Serialize(result);
        }
        catch (UnauthorizedAccessException access)
        {
            throw new McpException(access.Message);
        }
        catch (ToolExecutionException toolEx)
        {
            throw new McpException($"{toolEx.Title}: {toolEx.Detail}");
        }
    }

    private static async Task<object> ExecuteCore(
        IUserImpersonationService userImpersonationService,
        IContentTypesService contentTypesService,
        ClaimsPrincipal user,
        string contentTypeKey,
        CancellationToken cancellationToken)
    {
        // Impersonation happens before the role check, so a non-admin caller is impersonated
        // before the UnauthorizedAccessException is thrown.
        userImpersonationService.Impersonate(user);
        if (!userImpersonationService.IsAdmin(user))
        {
            throw new UnauthorizedAccessException("This operation requires the CmsAdmin role.");
        }

        var result = await contentTypesService.DeleteContentTypeAsync(contentTypeKey, cancellationToken);

        if (!result.Success)
        {
            // ErrorTitle and ErrorDetail are assumed non-null whenever Success is false; the
            // exception carries them to whichever entry point called the core.
            throw new ToolExecutionException(result.ErrorTitle!, result.ErrorDetail!);
        }

        return new { deletedContentTypeKey = result.DeletedContentTypeKey };
    }
}

internal class DeleteContentTypeParameters
{
    [Required]
    [MaxLength(256)]
    [Description("The key (name) of an existing content type in CMS to delete.")]
    public required string ContentTypeKey { get; set; }
}
